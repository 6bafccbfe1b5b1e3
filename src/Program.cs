using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace PriteTor
{
    // Windows-native client (C#): a WinForms window plus a tray. Node.js runs
    // src/server.js, which serves the application locally.
    internal static class Program
    {
        const string AppName = "PriteTor";
        internal const string AppNameEn = "PriteTor - CRA & CRC Clinical Trial Workbench";
        static string root;
        /// <summary>
        /// Kept as text because it goes into the URL, the CRA_PORT variable and the netstat filter.
        /// It changes only through a --port value between 1 and 65535, which lets HealthOk parse it
        /// without a check.
        /// </summary>
        static string port = "8816";
        static string nodeExe;
        /// <summary>
        /// Becomes true only in Main after Main itself started the server. StopServer kills
        /// serverProcess only while this is set.
        /// </summary>
        static bool weStartedServer;
        /// <summary>
        /// This is the cmd.exe wrapper that launches node, not the node process itself.
        /// </summary>
        static Process serverProcess;

        // Locate the installation root: walk up from the launcher directory and
        // the current directory until src\server.js is found.
        static string ResolveRoot()
        {
            // The launcher directory is tried before the current directory. The trailing backslash
            // is trimmed so that GetParent moves up one real level instead of returning the same
            // directory.
            string[] starts = {
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'),
                Directory.GetCurrentDirectory().TrimEnd('\\')
            };
            foreach (string start in starts)
            {
                string dir = start;
                // Each start directory and up to four of its ancestors are checked, five levels in
                // all, and the walk ends early at a drive root where GetParent returns null. A
                // launcher in root\bin\Release finds root after two steps up.
                for (int i = 0; i < 5 && dir != null; i++)
                {
                    if (File.Exists(Path.Combine(dir, "src", "server.js"))) return dir;
                    DirectoryInfo parent = Directory.GetParent(dir);
                    dir = parent == null ? null : parent.FullName;
                }
            }
            // If no level holds src\server.js, the launcher directory is used anyway, and
            // StartServer later reports the missing file.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        }

        /// <summary>
        /// WinForms and the message boxes need the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The root is resolved before the flags are read, so a --root flag replaces it.
            // FindNode runs after the loop, so it sees the final root.
            root = ResolveRoot();
            bool selfTest = false, clientTest = false, uiTest = false;
            // argument handling: --port and --root and modes
            for (int i = 0; i < args.Length; i++)
            {
                // A bad or out-of-range value such as "--port 70000" is ignored and 8816 stays. A
                // flag given as the last argument, with no value after it, is skipped too.
                if (args[i] == "--port" && i + 1 < args.Length) { int pn; if (int.TryParse(args[i + 1], out pn) && pn > 0 && pn <= 65535) port = pn.ToString(); }
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[i + 1];
                else if (args[i] == "--selftest") selfTest = true;
                else if (args[i] == "--clienttest") clientTest = true;   // native HTTP + API suite
                else if (args[i] == "--uitest") uiTest = true;           // build the window off-screen
            }

            // The test modes are chosen after nodeExe is known. Each one ends the process or
            // returns, so no window is built.
            nodeExe = FindNode();

            if (selfTest) { RunSelfTest(); return; }
            if (clientTest) { RunClientTest(); return; }
            if (uiTest) { RunUITest(); return; }

            // A missing Node.js stops only the normal window mode; the test modes report it
            // themselves.
            if (nodeExe == null)
            {
                MessageBox.Show(
                    "未找到 Node.js。\r\n\r\n本应用需要 Node.js 18 或更高版本。\r\n请从 https://nodejs.org 安装后重试。\r\n\r\nNode.js was not found. PriteTor requires Node.js 18 or newer.",
                    "PriteTor - 缺少运行环境", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A listener already on the port is reused without a process handle, and
            // weStartedServer stays false.
            if (!HealthOk())
            {
                if (!StartServer())
                {
                    MessageBox.Show("本地服务启动失败，请查看日志。\r\nThe local service failed to start; check the log.",
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                weStartedServer = true;
            }
            // Wait up to 30s for the server so the window has something to load.
            for (int i = 0; i < 60; i++)
            {
                if (HealthOk()) break;
                Thread.Sleep(500);
            }
            Thread.Sleep(300); // brief grace so the first page load lands
            var win = new MainWin(port, root);
            // Safe.Fetch and Safe.Run capture Anchor when they are called and post their callbacks
            // through it. Calls made before this assignment keep whatever Anchor held at that
            // time.
            Safe.Anchor = win;
            BuildTray(win);
            // This blocks on the message loop until the window closes or Application.Exit is
            // called from the tray menu.
            Application.Run(win);
            win.Dispose();
        }

        /// <summary>
        /// Builds the tray icon and its menu: open, backup, self-check and stop-and-exit. The icon
        /// is stored on the window as win.Tray, and a double-click on the icon reopens the window.
        /// </summary>
        static void BuildTray(MainWin win)
        {
            var tray = new NotifyIcon();
            tray.Icon = MakeIcon();
            tray.Text = AppName;
            tray.Visible = true;

            var menu = new ContextMenuStrip();
            menu.Items.Add(Item("打开窗口 / Open", (s, e) => win.ShowWindow(), true));
            menu.Items.Add(Item("备份数据 / Back up data", (s, e) => RunTool("\"scripts\\backup.js\"", "备份完成 / backup complete"), false));
            menu.Items.Add(Item("自检内容与服务 / Self-check", (s, e) => RunTool("\"scripts\\selfcheck.js\"", "自检完成 / self-check complete"), false));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("停止并退出 / Stop and exit", (s, e) =>
            {
                if (MessageBox.Show("将停止本地服务并退出应用。\r\n数据已提交到磁盘，可以安全退出。\r\n\r\nThis stops the local service and exits. Your data is already on disk.",
                    AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    // AllowClose is set before Application.Exit so the window is allowed to close.
                    // The server is stopped before the loop ends.
                    win.AllowClose = true;
                    StopServer();
                    // The icon is hidden before exit so it does not stay in the notification area.
                    tray.Visible = false;
                    Application.Exit();
                }
            }, false));
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => win.ShowWindow();
            win.Tray = tray;
        }

        /// <summary>
        /// Creates a menu item that runs the given handler, shown in bold when asked, as for the
        /// default Open entry.
        /// </summary>
        static ToolStripMenuItem Item(string text, EventHandler handler, bool bold)
        {
            var it = new ToolStripMenuItem(text);
            it.Click += handler;
            if (bold) it.Font = new Font(it.Font, FontStyle.Bold);
            return it;
        }

        /// <summary>
        /// Opens a visible console that runs a node script from root, since the quoted relative
        /// path resolves against WorkingDirectory. /k keeps the console open, chcp 65001 switches
        /// it to UTF-8 so the bilingual title echoes correctly, and pause waits for a key.
        /// </summary>
        static void RunTool(string arguments, string title)
        {
            try
            {
                // The tray exists only in normal mode, after Main confirmed nodeExe was found, so
                // nodeExe is set here.
                string cmd = "\"" + nodeExe + "\" " + arguments + " & echo. & echo " + title + " & pause";
                Process.Start(new ProcessStartInfo("cmd.exe", "/k chcp 65001 >nul & " + cmd)
                {
                    WorkingDirectory = root,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) { LogLine("cannot run tool: " + ex.Message); }
        }

        /// <summary>
        /// Returns the first candidate that exists, in the listed order, so a node copy bundled
        /// under root\node wins over any system install. Returns null if none exists.
        /// </summary>
        static string FindNode()
        {
            string[] candidates = {
                Path.Combine(root, "node", "node.exe"),
                @"C:\Program Files\nodejs\node.exe",
                @"C:\Program Files (x86)\nodejs\node.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\nodejs\\node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dsh\\dsh-runtimes\\dsh-primary-runtime\\dependencies\\node\\bin\\node.exe")
            };
            foreach (string c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        static string BaseUrl { get { return "http://127.0.0.1:" + port; } }

        /// <summary>
        /// Any process that accepts a connection on the port counts as healthy, not only this
        /// server. A connect that takes longer than 1200 ms, or that throws (for example when it is
        /// refused), gives false.
        /// </summary>
        static bool HealthOk()
        {
            try
            {
                using (var tc = new TcpClient())
                {
                    var task = tc.ConnectAsync("127.0.0.1", int.Parse(port));
                    if (!task.Wait(1200)) return false;
                    return tc.Connected;
                }
            }
            catch { return false; }
        }

        static bool StartServer()
        {
            // The path comes from root, so it uses the --root override when one is given.
            string serverJs = Path.Combine(root, "src", "server.js");
            if (!File.Exists(serverJs))
            {
                MessageBox.Show("未找到 src\\server.js，请确认启动器与程序文件在同一目录。\r\nsrc\\server.js was not found; keep the launcher beside the application files.",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // cmd /c is used so that CRA_PORT is set in the environment node inherits. With port
            // 8816 the command reads "set CRA_PORT=8816&& ..." with no space before &&, so the
            // value gets no trailing space.
            var psi = new ProcessStartInfo("cmd.exe",
                "/c set CRA_PORT=" + port + "&& \"" + nodeExe + "\" \"" + serverJs + "\"");
            psi.WorkingDirectory = root;
            // Redirecting the output and hiding the window both need UseShellExecute set to false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            try
            {
                serverProcess = new Process();
                serverProcess.StartInfo = psi;
                // Both streams are read asynchronously so the child never blocks on a full pipe.
                // Standard output is read and dropped, and each stderr line is logged with a
                // [server] prefix.
                serverProcess.OutputDataReceived += (s, e) => { };
                serverProcess.ErrorDataReceived += (s, e) => { if (e.Data != null) LogLine("[server] " + e.Data); };
                serverProcess.Start();
                serverProcess.BeginOutputReadLine();
                serverProcess.BeginErrorReadLine();
                // Returns true as soon as the process launches, not when the server listens.
                // Callers poll HealthOk afterwards.
                LogLine("server started, pid " + serverProcess.Id);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败 / Failed to start:\r\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Kills the cmd wrapper only when Main started it, waits up to 5 s and ignores any
        /// failure. Then it sweeps the port and resets both fields, so a second call only sweeps
        /// the port.
        /// </summary>
        public static void StopServer()
        {
            if (weStartedServer && serverProcess != null)
            {
                try
                {
                    if (!serverProcess.HasExited)
                    {
                        serverProcess.Kill();
                        serverProcess.WaitForExit(5000);
                    }
                }
                catch { }
            }
            // Also clear the port in case the holder is not our PID (node is a
            // child of cmd /c, so kill any node listening on the port).
            KillPortHolder();
            weStartedServer = false;
            serverProcess = null;
        }

        /// <summary>
        /// Lists listening TCP sockets through netstat and findstr and kills the process whose
        /// local address uses this port. That process need not be node. Any failure, including a
        /// failed kill of one PID, is swallowed.
        /// </summary>
        static void KillPortHolder()
        {
            try
            {
                var psi = new ProcessStartInfo("cmd.exe",
                    "/c netstat -ano -p TCP | findstr LISTENING | findstr :" + port);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                string outp;
                using (var p = Process.Start(psi))
                {
                    outp = p.StandardOutput.ReadToEnd();
                    // The output is read to the end before the wait, so the pipe cannot fill and
                    // stall netstat.
                    p.WaitForExit(4000);
                }
                // Splitting on '\n' leaves a '\r' at the end of each line, and Trim removes it
                // before the columns are split.
                foreach (var line in outp.Split('\n'))
                {
                    // netstat -ano lines are "proto local remote state pid"; the last column is
                    // the PID, and lines with fewer than five columns (blank lines, headers) are
                    // skipped. findstr matches ":port" anywhere in the line, so only a local
                    // address that ends in exactly this port counts.
                    var parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 5 && parts[1].EndsWith(":" + port))
                    {
                        int pid;
                        if (int.TryParse(parts[parts.Length - 1], out pid))
                        {
                            try { using (var holder = Process.GetProcessById(pid)) holder.Kill(); } catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a console check sequence: static checks first, then start, health, stop and port
        /// release. It sets the process exit code to 0 only when no check failed.
        /// </summary>
        static void RunSelfTest()
        {
            var report = new Action<string, bool, string>((name, ok, detail) =>
            {
                Console.WriteLine((ok ? "  PASS  " : "  FAIL  ") + name + (detail.Length > 0 ? "  [" + detail + "]" : ""));
                if (!ok) failures++;
            });
            failures = 0;
            Console.WriteLine();
            Console.WriteLine("  PriteTor - native client self-test");
            Console.WriteLine("  " + new string('=', 66));
            Console.WriteLine();
            Console.WriteLine("  root        " + root);
            Console.WriteLine("  port        " + port);
            Console.WriteLine();
            report("Node.js runtime is discoverable", nodeExe != null, nodeExe ?? "not found");
            report("the server entry point exists",
                File.Exists(Path.Combine(root, "src", "server.js")),
                Path.Combine(root, "src", "server.js"));
            report("the tray/window icon can be drawn", MakeIcon() != null, "gothic CR on blue-black");
            // Expects the port to be free beforehand; an instance already running makes this check
            // fail.
            report("the health probe reports no server on a free port", !HealthOk(), "port " + port);
            // Without Node.js the later checks cannot run, so it exits with 1 after the static
            // checks.
            if (nodeExe == null)
            {
                Console.WriteLine("\n  " + failures + " failure(s)\n");
                Environment.Exit(1);
            }

            // weStartedServer is not set on this path. StopServer below therefore skips the
            // process kill and ends the server only through the port sweep.
            bool started = StartServer();
            report("the server starts as a hidden child process", started,
                serverProcess != null ? "pid " + serverProcess.Id : "no process");

            bool healthy = false;
            // The loop waits up to 40 probes 250 ms apart, 10 s in all.
            for (int i = 0; i < 40; i++)
            {
                if (HealthOk()) { healthy = true; break; }
                Thread.Sleep(250);
            }
            report("the server answers within 10 seconds", healthy, "port " + port);

            StopServer();
            // After a 1.2 s pause it probes up to 20 times, 250 ms apart. released turns true on
            // the first probe that finds no listener and stays false only if all 20 probes still
            // connect.
            Thread.Sleep(1200);
            bool released = true;
            for (int i = 0; i < 20; i++)
            {
                if (!HealthOk()) { released = true; break; }
                released = false;
                Thread.Sleep(250);
            }
            report("stopping releases the port", released, released ? "released" : "still listening");

            Console.WriteLine();
            Console.WriteLine(failures == 0 ? "  SELF-TEST PASSED - the native client starts, serves and stops cleanly"
                                            : "  SELF-TEST FAILED - " + failures + " check(s) failed");
            Console.WriteLine();
            Environment.Exit(failures == 0 ? 0 : 1);
        }

        // Exercises the native HTTP + JSON layer and the PriteTor API end to
        // end (health, login, state, records, exports, signing challenge), then
        // restores state. Run with `--clienttest`.
        static void RunClientTest()
        {
            // Runs the API checks against a server that must already be listening, since this mode
            // starts none. The credentials come from CRA_CLIENTTEST_USER and CRA_CLIENTTEST_PW,
            // with built-in defaults.
            var report = new Action<string, bool, string>((name, ok, detail) =>
            {
                Console.WriteLine((ok ? "  PASS  " : "  FAIL  ") + name + (detail.Length > 0 ? "  [" + detail + "]" : ""));
                if (!ok) failures++;
            });
            failures = 0;
            Console.WriteLine();
            Console.WriteLine("  PriteTor - client API self-test (native HTTP layer)");
            Console.WriteLine("  " + new string('=', 66));
            Console.WriteLine();

            string user = Environment.GetEnvironmentVariable("CRA_CLIENTTEST_USER") ?? "demo_cra";
            string pass = Environment.GetEnvironmentVariable("CRA_CLIENTTEST_PW") ?? "<demo-password>";
            // One client object serves every request from login through logout.
            var api = new ApiClient { BaseUrl = BaseUrl };

            // Health identity (must be PriteTor's own endpoint).
            try
            {
                var h = Json.D(api.Get("/api/health"));
                report("health endpoint identifies PriteTor", h != null && Json.S(h, "app") == AppName, Json.S(h, "app"));
            }
            catch (Exception e) { report("health endpoint identifies PriteTor", false, e.Message); }

            // Unauthenticated access is refused with a typed error.
            try { api.Get("/api/records"); report("records require login", false, "no exception thrown"); }
            catch (ApiException e) { report("records require login", e.Status == 401 && e.Code == "AUTH_REQUIRED", e.Code); }
            catch (Exception e) { report("records require login", false, e.Message); }

            try
            {
                // Login.
                var login = Json.D(api.Post("/api/auth/login", new Dictionary<string, object>
                {
                    { "username", user }, { "password", pass }
                }));
                // && binds tighter than ||, so this reads as (login present and ok is "True") or
                // (login present and ok is "true"). Either spelling of the flag passes.
                report("login as " + user, login != null && Json.S(login, "ok") == "True" || (login != null && Json.S(login, "ok") == "true"),
                    Json.S(Json.D(Json.G(login, "user")), "username"));

                // Who am I.
                var me = Json.D(api.Get("/api/auth/me"));
                report("me returns the user", Json.S(Json.D(Json.G(me, "user")), "username") == user, user);

                // State read/write with a non-destructive marker.
                var state = Json.D(api.Get("/api/state"));
                var quiz = Json.D(Json.G(state, "quiz"));
                // A missing quiz object counts as 0 attempts. The test writes before+1, reads it
                // back, then writes before again. The restore is skipped if an earlier call
                // throws.
                long before = quiz != null ? Json.I(quiz, "attempts") : 0L;
                var patch = new Dictionary<string, object>
                {
                    { "quiz", new Dictionary<string, object> { { "attempts", before + 1 } } }
                };
                api.Put("/api/state", patch);
                var after = Json.D(api.Get("/api/state"));
                var quiz2 = Json.D(Json.G(after, "quiz"));
                report("state read/write roundtrip", quiz2 != null && Json.I(quiz2, "attempts") == before + 1, "attempts " + before + " -> " + (before + 1));
                // Restore the original value so the workbench is unchanged.
                api.Put("/api/state", new Dictionary<string, object>
                {
                    { "quiz", new Dictionary<string, object> { { "attempts", before } } }
                });

                // Records: demo records present, eight process types.
                var records = Json.D(api.Get("/api/records"));
                var types = Json.A(Json.G(records, "types"));
                // Setting CRA_CLIENTTEST_DEBUG to 1 prints the runtime types of the types and
                // records values, to help diagnose parsing.
                if (Environment.GetEnvironmentVariable("CRA_CLIENTTEST_DEBUG") == "1")
                {
                    object t0, r0;
                    records.TryGetValue("types", out t0); records.TryGetValue("records", out r0);
                    Console.WriteLine("    [debug] types value type=" + (t0 == null ? "null" : t0.GetType().FullName)
                        + "  entries=" + (t0 is System.Collections.IEnumerable && !(t0 is string) ? ((System.Collections.ICollection)t0).Count.ToString() : "?")
                        + " | records value type=" + (r0 == null ? "null" : r0.GetType().FullName));
                }
                // Expects exactly 8 types. If types is missing, the detail lists the keys of the
                // response instead.
                report("records list with 8 workflow types", types != null && types.Count == 8,
                    types != null ? types.Count + " types" : (records != null ? "keys=" + string.Join(",", records.Keys) : "no body"));
                var recs = Json.A(Json.G(records, "records"));
                bool hasDemo = false; string mid = null;
                // mid ends up holding the recordKey of the last demo record whose processCode is
                // MON-CYCLE, because each match overwrites it.
                if (recs != null)
                    foreach (var r in recs)
                    {
                        var d = Json.D(r);
                        if (d != null && Json.B(d, "demo"))
                        {
                            hasDemo = true;
                            if (Json.S(d, "processCode") == "MON-CYCLE") mid = Json.S(d, "recordKey");
                        }
                    }
                report("demo records present", hasDemo, "records=" + (recs != null ? recs.Count : 0));

                // Exports (CSV).
                string csv = api.RawGet("/api/export/records.csv");
                // csvRows is the count from the records list fetched above, not a count of the
                // lines in the CSV.
                long csvRows = recs != null ? recs.Count : 0;
                // Checks for a fixed header text and, when records exist, for the substring "-20".
                report("export records.csv", csv != null && csv.Contains("编号") && (csvRows == 0 || csv.Contains("-20")), "csv rows=" + csvRows);
                string ck = api.RawGet("/api/export/checklists/siv.csv");
                // The detail shows the body length and its first 80 characters.
                report("export checklist csv", ck != null && ck.Contains("siv-01") && ck.Contains("关键"), ck != null ? ck.Length + ":" + ck.Substring(0, Math.Min(80, ck.Length)) : "null");
                // The single-record export is checked only when a demo MON-CYCLE record was found.
                if (mid != null)
                {
                    string single = api.RawGet("/api/export/record/" + mid + ".csv");
                    report("export single record csv", single != null && single.Contains(mid), mid);
                }

                // Signing: challenge issued.
                var chal = Json.D(api.Post("/api/auth/challenge", new Dictionary<string, object>()));
                report("signature challenge issued", chal != null && Json.S(chal, "nonce").Length > 5, Json.S(chal, "nonce"));

                // Role check: CRA has no user.manage.
                bool denied = false;
                try { api.Get("/api/users"); }
                catch (ApiException e) { denied = e.Status == 403; }
                catch { }
                report("role permission enforced (no user.manage)", denied, denied ? "403" : "not denied");

                // Logout.
                api.Post("/api/auth/logout", new Dictionary<string, object>());
                var me2 = Json.D(api.Get("/api/auth/me"));
                // After logout, the user object from me must have no username.
                report("logout clears session", Json.G(Json.D(Json.G(me2, "user")), "username") == null, "logged out");
            }
            catch (Exception e) { report("client API suite", false, e.Message); }

            Console.WriteLine();
            Console.WriteLine(failures == 0 ? "  CLIENT-TEST PASSED - the native HTTP layer works"
                                            : "  CLIENT-TEST FAILED - " + failures + " check(s) failed");
            Console.WriteLine();
            Environment.Exit(failures == 0 ? 0 : 1);
        }

        // Builds the native window off-screen, exercises the message loop
        // briefly and disposes it, reporting construction failures and crashes.
        static void RunUITest()
        {
            // Starts the server if none answers, builds MainWin nearly invisible and off-screen,
            // and pumps messages by hand. It logs in through the UI when the login view shows,
            // visits three views, then stops the server.
            var report = new Action<string, bool, string>((name, ok, detail) =>
            {
                Console.WriteLine((ok ? "  PASS  " : "  FAIL  ") + name + (detail.Length > 0 ? "  [" + detail + "]" : ""));
                if (!ok) failures++;
            });
            failures = 0;
            Console.WriteLine();
            Console.WriteLine("  PriteTor - native window smoke test (off-screen)");
            Console.WriteLine("  " + new string('=', 66));
            Console.WriteLine();
            if (nodeExe == null) { Console.WriteLine("  FAIL  Node.js not found\n"); Environment.Exit(1); }
            if (!HealthOk())
            {
                bool started = StartServer();
                report("server starts for the window test", started, started ? "started" : "failed");
                // The loop waits up to 10 s, 40 probes 250 ms apart.
                for (int i = 0; i < 40 && !HealthOk(); i++) Thread.Sleep(250);
            }
            report("server healthy", HealthOk(), "port " + port);

            MainWin w = null;
            try
            {
                // While Anchor is null, Safe.Post returns at once, so callbacks from work queued
                // in that state never run unless something sets Anchor.
                Safe.Anchor = null;
                Console.WriteLine("    [uitest] stage: constructing window");
                w = new MainWin(port, root);
                report("main window constructs", true, "window created");
                w.ShowInTaskbar = false;
                // An opacity of 0.02 and a position far off-screen keep the window created and
                // shown but out of sight. FormStartPosition.Manual is needed for the Location to
                // be honoured.
                w.Opacity = 0.02;
                w.StartPosition = FormStartPosition.Manual;
                w.Location = new Point(-32000, -32000);
                Console.WriteLine("    [uitest] stage: showing window");
                w.Show();
                // No message loop runs here, so messages are handled only inside DoEvents.
                // Anything posted during the sleep waits until the next DoEvents call.
                Application.DoEvents();
                Thread.Sleep(3000);
                Application.DoEvents();
                Console.WriteLine("    [uitest] stage: event loop stable, LoginShown=" + w.LoginShown + " ShellShown=" + w.ShellShown);
                report("event loop stable (no crash)", !w.IsDisposed, "window alive");
                report("login view built (auth flow)", w.LoginShown || w.ShellShown, w.LoginShown ? "login panel" : "shell");
                // The UI login runs only when the login panel is up and the shell is not.
                if (!w.ShellShown && w.LoginShown)
                {
                    Console.WriteLine("    [uitest] stage: UI login via perform click");
                    w.UITestLogin("demo_cra", "<demo-password>");
                    Thread.Sleep(2500);
                    Application.DoEvents();
                    Console.WriteLine("    [uitest] stage: after login, ShellShown=" + w.ShellShown);
                    report("UI login transitions to shell", w.ShellShown, w.ShellShown ? "shell entered" : "still login");
                }
                // The subjects registry view (and the calendar/funnel below it)
                // must construct and lay out without throwing.
                if (w.ShellShown)
                {
                    Console.WriteLine("    [uitest] stage: navigating to subjects registry");
                    bool navOk = w.UITestNavigate("subjects");
                    Thread.Sleep(2200);
                    Application.DoEvents();
                    report("subjects view renders", navOk && !w.IsDisposed, navOk ? "registry + calendar + funnel built" : "navigation failed");
                    // The second screen must still render after the subjects view (no throw).
                    Console.WriteLine("    [uitest] stage: navigating to workflow");
                    bool wOk = w.UITestNavigate("workflow");
                    Thread.Sleep(1500);
                    Application.DoEvents();
                    report("workflow view renders after subjects", wOk && !w.IsDisposed, wOk ? "workflow ok" : "navigation failed");
                    // The documents view.
                    Console.WriteLine("    [uitest] stage: navigating to documents");
                    bool dOk = w.UITestNavigate("documents");
                    Thread.Sleep(1800);
                    Application.DoEvents();
                    report("documents view renders", dOk && !w.IsDisposed, dOk ? "tmf registry + gaps built" : "navigation failed");
                }
                w.Close(); w.Dispose();
            }
            catch (Exception e)
            {
                string msg = e.Message;
                if (e.StackTrace != null)
                {
                    var lines = e.StackTrace.Split('\n');
                    // Appends up to the first three lines of the stack trace to the message,
                    // separated by " || ".
                    msg += " || " + string.Join(" || ", lines, 0, Math.Min(3, lines.Length));
                }
                report("window smoke", false, msg);
                try { if (w != null) w.Dispose(); } catch { }
            }
            // weStartedServer is false on this path, so the port sweep ends the server. A server
            // that was already running before the test is killed too.
            StopServer();
            Console.WriteLine();
            Console.WriteLine(failures == 0 ? "  UI-TEST PASSED - the native window builds, logs in and stays stable"
                                            : "  UI-TEST FAILED - " + failures + " check(s) failed");
            Console.WriteLine();
            Environment.Exit(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Draws a 32x32 bitmap (transparent background, dark disk, translucent lower shadow,
        /// centred light text) and converts it to an icon handle.
        /// </summary>
        public static Icon MakeIcon()
        {
            // 32x32: a light "CR" monogram on a deep midnight disk, with a
            // short shadow under it. The monogram is drawn in Old English Text MT
            // at bold 15px; Georgia is used if that font cannot be created.
            var bmp = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.Clear(Color.Transparent);
                using (var bg = new SolidBrush(Color.FromArgb(255, 16, 34, 71)))
                    g.FillEllipse(bg, 0, 0, 32, 32);
                // Alpha 90 of 255 darkens the lower part of the disk without hiding it.
                using (var shadow = new SolidBrush(Color.FromArgb(90, 4, 7, 13)))
                    g.FillEllipse(shadow, 0, 18, 32, 14);
                Font gothic = null;
                try { gothic = new Font("Old English Text MT", 15, FontStyle.Bold, GraphicsUnit.Pixel); }
                catch { gothic = new Font("Georgia", 15, FontStyle.Bold, GraphicsUnit.Pixel); }
                using (gothic)
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var text = new SolidBrush(Color.FromArgb(255, 244, 247, 250)))
                {
                    // The 34-pixel-wide box from x = -1 centres the text at x = 16, the middle of
                    // the 32-pixel bitmap.
                    g.DrawString("CR", gothic, text, new RectangleF(-1, 0, 34, 33), fmt);
                }
            }
            // GetHicon creates a native icon from the bitmap, and Icon.FromHandle wraps that
            // handle.
            IntPtr h = bmp.GetHicon();
            return Icon.FromHandle(h);
        }

        /// <summary>
        /// The total shared by the report lambdas of every test mode. Each mode resets it to 0
        /// before its checks.
        /// </summary>
        static int failures;

        /// <summary>
        /// Appends a line with a local timestamp to root\logs\desktop.log, creating the folder if
        /// needed. Errors are swallowed so logging never throws to the caller.
        /// </summary>
        public static void LogLine(string line)
        {
            try
            {
                string log = Path.Combine(root, "logs");
                Directory.CreateDirectory(log);
                File.AppendAllText(Path.Combine(log, "desktop.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
