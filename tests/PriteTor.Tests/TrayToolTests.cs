using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace PriteTor.Tests
{
    // The tray menu that Program.BuildTray puts on the window, its entries clicked as a user would.
    // The tools run in cmd.exe found on PATH (stubs/cmd.exe, as with the README's start command).
    public class TrayToolTests : IClassFixture<Service>
    {
        readonly Service s;
        public TrayToolTests(Service s) { this.s = s; }

        [Fact]
        public void CloseHidesToTheTrayAndOpenShowsTheWindowAgain()
        {
            var w = TrayMenu.Open(s);
            w.Close();
            Assert.True(Ui.Pump(() => !w.Visible) && !w.IsDisposed, "hidden, not closed");
            TrayMenu.Click(w, "打开窗口");
            Assert.True(Ui.Pump(() => w.Visible));
            TrayMenu.Close(w);
        }

        [Fact]
        public void BackupCopiesTheDataFilesToANewTimestampedFolder()
        {
            var backups = Path.Combine(Service.Root, "backups");
            bool existed = Directory.Exists(backups);
            var before = existed ? Directory.GetDirectories(backups) : new string[0];
            var w = TrayMenu.Open(s);
            var output = TrayMenu.Run(w, "备份数据", "备份完成", "CRA_DATA=" + s.Data);
            TrayMenu.Close(w);
            var made = Directory.GetDirectories(backups).Except(before).Single();
            try
            {
                Assert.Matches(@"backup-\d{8}-\d{6}(-\d+)?$", made);
                Assert.Contains(made, output);
                Func<string, string[]> files = d => Directory.GetFiles(d, "*", SearchOption.AllDirectories).Select(f => f.Substring(d.Length)).OrderBy(f => f).ToArray();
                Assert.NotEmpty(files(s.Data));
                Assert.Equal(files(s.Data), files(made));
            }
            finally { Directory.Delete(made, true); if (!existed) Directory.Delete(backups); }
        }

        [Fact]
        public void SelfCheckPassesAgainstTheRunningService()
        {
            var w = TrayMenu.Open(s);
            var output = TrayMenu.Run(w, "自检内容与服务", "自检完成", "CRA_DATA=" + s.Data, "CRA_PORT=" + s.Port);
            TrayMenu.Close(w);
            Assert.Contains("[PASS] 服务", output);
            Assert.Contains("全部通过", output);
        }
    }

    // 停止并退出 on a service of its own, since it ends the service on the launcher's port.
    public class TrayStopTests : IClassFixture<Service>
    {
        readonly Service s;
        public TrayStopTests(Service s) { this.s = s; }

        [Fact]
        public void StopAndExitAsksThenFreesThePortAndLetsTheWindowClose()
        {
            TrayMenu.Set("port", s.Port.ToString());
            var w = TrayMenu.Open(s);
            Ui.OnModal(() => TrayMenu.Click(w, "停止并退出"), box => Ui.Button(box, "Cancel").PerformClick());
            Assert.True(Listening(s.Port) && !w.AllowClose && w.Tray.Visible, "cancel keeps everything");
            TrayMenu.Set("port", s.Port.ToString().Substring(0, 4));
            TrayMenu.With(() => Ui.OnModal(() => TrayMenu.Click(w, "停止并退出"), box => Ui.Button(box, "OK").PerformClick()));
            Assert.True(Listening(s.Port), "a launcher on a port that this one only begins with leaves it running");
            TrayMenu.Set("port", s.Port.ToString());
            TrayMenu.With(() => Ui.OnModal(() => TrayMenu.Click(w, "停止并退出"), box => Ui.Button(box, "OK").PerformClick()));
            Assert.True(Ui.Pump(() => !Listening(s.Port)), "port freed");
            Assert.True(w.AllowClose && !w.Tray.Visible);
            TrayMenu.Close(w);
        }

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }

    static class TrayMenu
    {
        static readonly Type P = typeof(MainWin).Assembly.GetType("PriteTor.Program");
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;

        public static void Set(string field, object value) { P.GetField(field, Static).SetValue(null, value); }

        // The window with the launcher's tray, root and node set as Main sets them.
        public static MainWin Open(Service s)
        {
            Set("root", Service.Root);
            Set("nodeExe", P.GetMethod("FindNode", Static).Invoke(null, null));
            var w = Ui.Open(s);
            P.GetMethod("BuildTray", Static).Invoke(null, new object[] { w });
            return w;
        }

        public static void Click(MainWin w, string entry)
        {
            w.Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(entry)).PerformClick();
        }

        public static void Close(MainWin w)
        {
            w.Tray.Dispose();
            w.Dispose();
        }

        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int to);
        [DllImport("libc")] static extern int close(int fd);

        // Runs act with stubs/ first on PATH, as the README's start command has it, and the
        // variables ("NAME=value") set; restores them after, since on this PATH Mono takes the
        // folder stubs/node for the program node that the Service fixture starts.
        public static void With(Action act, params string[] vars)
        {
            var names = new[] { "PATH" }.Concat(vars.Select(v => v.Split('=')[0])).ToArray();
            var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
            Environment.SetEnvironmentVariable("PATH", Service.Root + ":" + saved[0]);
            foreach (var v in vars) Environment.SetEnvironmentVariable(v.Split('=')[0], v.Substring(v.IndexOf('=') + 1));
            try { act(); }
            finally { for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]); }
        }

        // Clicks a tool entry. Its console window inherits this process's stdin and stdout: while
        // it starts they are an empty input (so its pause returns) and a file, read until title shows.
        public static string Run(MainWin w, string entry, string title, params string[] vars)
        {
            var file = Path.GetTempFileName();
            Console.Out.Flush();
            int savedIn = dup(0), savedOut = dup(1), nul = open("/dev/null", 0, 0), f = open(file, 1, 0);
            dup2(nul, 0); dup2(f, 1);
            try { With(() => Click(w, entry), vars); }
            finally { dup2(savedIn, 0); dup2(savedOut, 1); close(savedIn); close(savedOut); close(nul); close(f); }
            string text = "";
            Ui.Pump(() => (text = File.ReadAllText(file)).Contains(title));
            File.Delete(file);
            return text;
        }
    }
}
