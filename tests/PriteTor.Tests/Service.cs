using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriteTor.Tests
{
    // The stand-in service on a free port with a fresh data folder, one for each test class.
    public class Service : IDisposable
    {
        public const string DemoPassword = "<demo-password>";
        public static readonly string Root = FindRoot();
        public readonly int Port;
        public readonly string Data;
        readonly Process proc;

        public Service() : this(Root) { }

        // The service run from another root folder, whose content/ the service serves.
        protected Service(string root)
        {
            Data = Path.Combine(Path.GetTempPath(), "pritetor-test-" + Guid.NewGuid().ToString("N"));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var psi = new ProcessStartInfo("node", "\"" + Path.Combine(root, "src", "server.js") + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root
            };
            psi.EnvironmentVariables["CRA_PORT"] = Port.ToString();
            psi.EnvironmentVariables["CRA_DATA"] = Data;
            proc = Process.Start(psi);
            proc.OutputDataReceived += (s, e) => { };
            proc.ErrorDataReceived += (s, e) => { };
            proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("the stand-in service did not start");
        }

        public ApiClient Api(string user, string password = DemoPassword)
        {
            var api = new ApiClient { BaseUrl = "http://127.0.0.1:" + Port };
            api.Post("/api/auth/login", new Dictionary<string, object> { { "username", user }, { "password", password } });
            return api;
        }

        public virtual void Dispose()
        {
            try { proc.Kill(); proc.WaitForExit(3000); } catch { }
            try { Directory.Delete(Data, true); } catch { }
        }

        static string FindRoot()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "src", "server.js"))) return Path.Combine(d.FullName, "stubs");
            throw new Exception("stubs/src/server.js not found");
        }
    }

    // Drives the real window: pumps its message loop and answers modal dialogs from a timer.
    public static class Ui
    {
        public static MainWin Open(Service s)
        {
            var w = new MainWin(s.Port.ToString(), Service.Root) { ShowInTaskbar = false };
            w.Show();
            Assert.True(Pump(() => Safe.Anchor == w && w.LoginShown), "login view");
            return w;
        }

        public static MainWin Login(Service s, string user, string password = Service.DemoPassword)
        {
            var w = Open(s);
            LogIn(w, user, password);
            return w;
        }

        // Logs in from the login view the window shows.
        public static void LogIn(MainWin w, string user, string password = Service.DemoPassword)
        {
            Assert.True(w.LoginShown, "login view");
            w.UITestLogin(user, password);
            Assert.True(Pump(() => w.ShellShown), "shell after login as " + user);
        }

        public static bool Pump(Func<bool> done, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(20);
            }
            return done();
        }

        public static void Wait(int ms) { Pump(() => false, ms); }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var x in All(c)) yield return x;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            return All(root).OfType<T>().FirstOrDefault(c => match == null || match(c));
        }

        public static Button Button(Control root, string text)
        {
            return Find<Button>(root, b => b.Text.Contains(text));
        }

        // Raises a grid's cell click or double-click, which the grid offers no public way to do.
        public static void ClickCell(DataGridView grid, int column, int row, bool twice = false)
        {
            typeof(DataGridView).GetMethod(twice ? "OnCellDoubleClick" : "OnCellClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
        }

        public static bool HasText(Control root, string text)
        {
            return All(root).Any(c => c.Text != null && c.Text.Contains(text));
        }

        // Runs acts, one each, on the modal forms (dialogs, message boxes) that open one after
        // another while trigger runs; returns each form's texts as they were when it appeared.
        public static string[] OnModals(Action trigger, params Action<Form>[] acts)
        {
            var seen = new List<string>();
            var handled = new HashSet<Form>();
            Exception failed = null;
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += delegate
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !handled.Contains(x));
                if (f == null || seen.Count >= acts.Length) return;
                handled.Add(f);
                // A failing act closes its form, so no dialog is left blocking the run.
                // Mono's message box paints its text, which it keeps in a private field.
                var painted = f.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f));
                seen.Add(string.Join("\n", new[] { f.Text }.Concat(All(f).Select(c => c.Text)).Concat(painted)));
                try { acts[seen.Count - 1](f); }
                catch (Exception e) { failed = e; if (f.Visible) f.Close(); }
            };
            t.Start();
            trigger();
            Pump(() => seen.Count >= acts.Length || failed != null, 10000);
            t.Stop(); t.Dispose();
            if (failed != null) throw failed;
            return seen.ToArray();
        }

        public static string OnModal(Action trigger, Action<Form> act)
        {
            return OnModals(trigger, act).FirstOrDefault();
        }

        // Answers the save dialog that trigger opens with path, then closes the message that follows.
        public static void SaveAs(Action trigger, string path)
        {
            OnModals(trigger, f =>
            {
                Find<ComboBox>(f, c => c.Text.Length > 0 && c.Text.Contains(".") && !c.Text.Contains("(")).Text = path;
                Button(f, "Save").PerformClick();
            }, box => box.Close());
        }
    }
}
