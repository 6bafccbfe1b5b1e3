/*
 * Builds the application's pages as plain WinForms controls. Show maps a navigation key to one
 * page builder that fills the given panel, and the login page posts the typed credentials and
 * hands the returned user object to the main window. Shared helpers make styled labels, buttons,
 * group boxes, flow panels and read-only grids, turn table rows into CSV text with a leading BOM,
 * and print lines page by page. Pages read server data kept on the Host: LoadContent fetches
 * content once into h.Content, and the home page measures the user's state in h.State against that
 * content to show its counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;

// 页面层：纯 WinForms 控件。
namespace PriteTor
{
    public static partial class Views
    {
        /// <summary>
        /// Routes a page key to its builder, and every unrecognised key, including an empty one,
        /// lands on the About page. Show itself does not clear p, so the builders add to whatever
        /// the panel already holds.
        /// </summary>
        public static void Show(MainWin win, Host h, string key, Panel p)
        {
            switch (key)
            {
                case "home": ShowHome(h, p); break;
                case "learn": ShowLearn(h, p); break;
                case "lifecycle": ShowLifecycle(h, p); break;
                case "cra": ShowHandbook(h, p, "cra"); break;
                case "crc": ShowHandbook(h, p, "crc"); break;
                case "checklists":
                    {
                        // h.Arg is read and reset to empty before building, so an argument applies
                        // to this one visit only. A later visit to checklists with no new argument
                        // gets an empty string.
                        string arg = h.Arg; h.Arg = "";
                        ShowChecklists(h, p, arg);
                        break;
                    }
                case "workflow": ShowWorkflow(h, p); break;
                case "subjects": ShowSubjects(h, p); break;
                case "documents": ShowDocuments(h, p); break;
                case "tasks": ShowTasks(h, p); break;
                case "templates": ShowTemplates(h, p); break;
                case "regs": ShowRegs(h, p); break;
                case "quiz": ShowQuiz(h, p); break;
                case "cases": ShowCases(h, p); break;
                case "glossary": ShowGlossary(h, p); break;
                case "security": ShowSecurity(h, p); break;
                default: ShowAbout(h, p); break;
            }
        }

        // ------- 角色标签 -------
        // UI 展示名：只换称呼，不改角色代码（meta.roles.labelZh），缺失时原样显示角色代码
        public static string RoleLabel(Host h, string role)
        {
            IDictionary<string, object> roles = Json.D(Json.G(h.Meta, "roles"));
            IDictionary<string, object> info = Json.D(Json.G(roles, role));
            // When the lookup gives no info, label stays empty and the role code is returned as it
            // is. For example, a role "qa" with no labelZh entry is shown as "qa".
            string label = info != null ? Json.S(info, "labelZh") : "";
            return label.Length > 0 ? label : role;
        }

        // ------- 通用组件 -------
        public static Label Title(string t, string sub)
        {
            return null; // 兼容占位（实际由 PageHead 渲染）
        }

        /// <summary>
        /// The box is docked to the top with a fixed height of 90 and does not size itself, so
        /// callers that put more content inside must set Height themselves.
        /// </summary>
        public static GroupBox Box(string t)
        {
            GroupBox g = new GroupBox();
            g.Text = t;
            g.Font = FB;
            g.Dock = DockStyle.Top;
            g.Padding = new Padding(10, 6, 10, 8);
            g.Height = 90;
            return g;
        }

        public static Label Lab(string t, Font f, Color c)
        {
            Label l = new Label();
            l.Text = t;
            l.Font = f == null ? F : f;
            l.ForeColor = c;
            l.AutoSize = true;
            // 给固定最大宽度，避免在 AutoSize 面板里无限增长
            l.MaximumSize = new Size(1180, 0);
            return l;
        }

        /// <summary>
        /// Primary buttons get a filled background, white text and a border of the same colour. The
        /// others are white with a grey border. The click handler is attached here, so adding it
        /// again at the call site would make it run twice.
        /// </summary>
        public static Button Btn(string t, EventHandler h, bool primary = false)
        {
            Button b = new Button();
            b.Text = t;
            b.AutoSize = true;
            b.Font = F;
            b.BackColor = primary ? BLUE : Color.White;
            b.ForeColor = primary ? Color.White : Color.Black;
            b.FlatStyle = FlatStyle.Flat;
            b.Padding = new Padding(8, 3, 8, 3);
            if (primary) b.FlatAppearance.BorderColor = BLUE;
            else b.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 218);
            b.Click += h;
            return b;
        }

        // 表格导出为带 BOM 的 CSV（Excel/WPS 用 GB2312 会乱码，用 UTF-8 BOM）
        public static string ToCsvText(List<string[]> rows)
        {
            StringBuilder sb = new StringBuilder();
            // The BOM is written as a character in the string and not through the encoder, so
            // SaveTextFile writes it without adding another.
            sb.Append('\uFEFF');
            bool first = true;
            foreach (string[] r in rows)
            {
                // Rows are joined with CRLF and no line break follows the last row, so an empty
                // list gives only the BOM.
                if (!first) sb.Append("\r\n");
                for (int i = 0; i < r.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    // A null cell is written as an empty field and still keeps its comma position.
                    string c = r[i] == null ? "" : r[i];
                    // Only cells that contain a comma, a quote or a line break are quoted, with
                    // inner quotes doubled. For example, He said "hi" becomes "He said ""hi""",
                    // while plain text is written bare.
                    if (c.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) >= 0)
                        sb.Append('"').Append(c.Replace("\"", "\"\"")).Append('"');
                    else sb.Append(c);
                }
                first = false;
            }
            return sb.ToString();
        }

        public static void SaveTextFile(Host h, string title, string defaultName, string content)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = title; dlg.FileName = defaultName;
            // With AddExtension set, a name typed without an extension gets .csv from the first
            // filter, which is the one selected by default.
            dlg.Filter = "文本/CSV (*.csv)|*.csv|所有文件 (*.*)|*.*"; dlg.AddExtension = true;
            // The dialog is owned by the main window. Cancelling writes nothing and shows no
            // message.
            if (dlg.ShowDialog(h.Win) == DialogResult.OK)
            {
                try
                {
                    // The content carries its own BOM from ToCsvText. Any write failure, such
                    // as a locked file or missing permission, is reported in a dialog and not
                    // thrown.
                    File.WriteAllText(dlg.FileName, content, new UTF8Encoding(false));
                    MessageBox.Show("已导出：" + dlg.FileName, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出失败：" + ex.Message, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Every page draws the header first and then its share of the lines, so the header repeats
        /// at the top of each printed page.
        /// </summary>
        public static void PrintReport(Host h, string header, List<string> lines)
        {
            PrintDocument doc = new PrintDocument();
            doc.DocumentName = header;
            // next is captured by the page handler and carries the index of the first unprinted
            // line from one PrintPage call to the next.
            int next = 0;
            doc.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                float y = e.MarginBounds.Top;
                // The fonts are created for each page and disposed at its end.
                Font t = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
                Font b = new Font("Microsoft YaHei UI", 9.5f);
                float line = b.GetHeight(e.Graphics) + 2;
                e.Graphics.DrawString(header, t, Brushes.Black, e.MarginBounds.Left, y);
                // A fixed 24-unit gap follows the header, and max counts the lines that fit in the
                // margin height left below it, so the last line ends inside the bottom margin.
                y += 24;
                // Example: a 900-unit margin height with a 16-unit line gives 54 lines per page.
                int count = 0, max = (int)((e.MarginBounds.Height - 24) / line);
                // near becomes true only when a page has filled while lines remain. HasMorePages
                // then makes the framework raise PrintPage again.
                bool near = false;
                while (next < lines.Count)
                {
                    // If the lines fill a page exactly, the loop stops on next reaching
                    // lines.Count before this check, so no blank page follows. For example, 130
                    // lines with max 54 print as 54, 54 and 22.
                    if (count >= max) { near = true; break; }
                    e.Graphics.DrawString(lines[next], b, Brushes.Black, e.MarginBounds.Left, y);
                    y += line; count++; next++;
                }
                e.HasMorePages = near;
                t.Dispose(); b.Dispose();
            };
            // Failures from the print dialog or the printer are shown as a warning and do not
            // propagate to the caller.
            try
            {
                PrintDialog dlg = new PrintDialog();
                dlg.Document = doc;
                dlg.UseEXDialog = true;
                // Printing starts only when the user confirms the dialog. Cancelling leaves the
                // document unprinted.
                if (dlg.ShowDialog(h.Win) == DialogResult.OK) doc.Print();
            }
            catch (Exception ex)
            {
                MessageBox.Show("打印失败：" + ex.Message, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Every header becomes a fill column with the same weight, so the columns split the grid
        /// width evenly. Rows size themselves to their cell content, and the grid cannot be edited,
        /// added to or deleted from.
        /// </summary>
        public static DataGridView Dgv(params string[] cols)
        {
            DataGridView g = new DataGridView();
            g.ReadOnly = true; g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false;
            g.RowHeadersVisible = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.BackgroundColor = Color.White; g.BorderStyle = BorderStyle.FixedSingle;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; g.Font = F;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            foreach (string c in cols)
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.HeaderText = c; col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                col.FillWeight = 100;
                g.Columns.Add(col);
            }
            return g;
        }
        /// <summary>
        /// Cells fill the columns in order. A row with fewer cells than columns leaves the rest
        /// empty.
        /// </summary>
        public static void AddRow(DataGridView g, params string[] cells) { g.Rows.Add((object[])cells); }
        /// <summary>
        /// Returns a panel that wraps its children, grows and shrinks to fit them, and has no
        /// margin of its own.
        /// </summary>
        public static FlowLayoutPanel Flow(FlowDirection dir)
        {
            FlowLayoutPanel f = new FlowLayoutPanel();
            f.FlowDirection = dir;
            f.WrapContents = true;
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Margin = new Padding(0);
            return f;
        }

        // ------- 数据拉取 -------
        public static void LoadContent(Host h)
        {
            // Content is fetched once per Host and later calls return at once. h.Content has to be
            // set to null before a fresh fetch can happen.
            if (h.Content != null) return;
            // The request runs inline in the caller and is not wrapped in a catch here, so its
            // failures reach the page that asked for content.
            h.Content = Json.D(h.Api.Get("/api/content"));
        }
        public static void Fetch(Host h, Func<object> work, Action<object> ok, Action<string> err)
        {
            // Passes the work, success and error callbacks to Safe.Fetch unchanged.
            Safe.Fetch(work, ok, err);
        }

        // ------- 公共：提示文字 -------
        static void Mute(Label l, string t) { l.Text = t; l.ForeColor = MUT; }
        /// <summary>
        /// Fail only sets red text, and like Mute it leaves Visible alone. That is why the login
        /// form shows its hidden error label separately.
        /// </summary>
        static void Fail(Label l, string t) { l.Text = t; l.ForeColor = Color.FromArgb(185, 28, 28); }

        // ------- 启动/登录 -------
        public static void ShowLogin(MainWin win, Host h, Panel p)
        {
            p.Controls.Clear();
            TableLayoutPanel root = new TableLayoutPanel();
            // Rows 0 to 3 size to their content: header, role buttons, form and tip. Row 4 takes
            // the remaining height and holds the connecting note when there is one.
            root.Dock = DockStyle.Fill; root.RowCount = 5; root.ColumnCount = 1;
            root.Padding = new Padding(60, 30, 60, 20);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            FlowLayoutPanel head = new FlowLayoutPanel();
            head.FlowDirection = FlowDirection.TopDown; head.AutoSize = true;
            head.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Label brand = new Label();
            brand.Text = "CR";
            brand.Font = new Font("Old English Text MT", 34f, FontStyle.Bold);
            brand.ForeColor = Color.FromArgb(244, 247, 250);
            brand.AutoSize = true; brand.Padding = new Padding(14, 6, 14, 10);
            brand.TextAlign = ContentAlignment.MiddleCenter;
            brand.BackColor = Color.FromArgb(16, 34, 71);
            head.Controls.Add(brand);
            head.Controls.Add(new Label { Text = "PriteTor", Font = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold), AutoSize = true });
            head.Controls.Add(new Label { Text = "CRA/CRC 临床试验工作台 · 本地运行 · 原生应用窗口", Font = FS, ForeColor = MUT, AutoSize = true });
            root.Controls.Add(head, 0, 0);

            FlowLayoutPanel quicks = new FlowLayoutPanel();
            quicks.FlowDirection = FlowDirection.LeftToRight; quicks.WrapContents = true;
            quicks.AutoSize = true; quicks.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            quicks.Padding = new Padding(0, 8, 0, 0);
            // 角色按钮：点一下自动填入对应用户名
            string[] roleChips = { "demo_cra|CRA 临床监查员", "demo_crc|CRC 临床协调员", "demo_pi|主要研究者", "demo_qa|QA 专员", "admin|系统管理员" };
            // The inputs are declared before the loop so the role-button handlers can capture
            // them. They are assigned further down, and the null check in the handler covers a
            // click before that.
            TextBox uinput = null; TextBox pinput = null; Label errbox = null;
            foreach (string rc in roleChips)
            {
                // Each entry is username|caption. uname is a new local on every pass, so each
                // button fills in its own account name and then moves focus to the password box.
                string[] rp = rc.Split('|');
                string uname = rp[0];
                Button bRole = new Button();
                bRole.Text = rp[1];
                bRole.Font = F; bRole.AutoSize = true;
                bRole.FlatStyle = FlatStyle.Flat;
                bRole.Padding = new Padding(10, 6, 10, 6);
                bRole.Click += delegate
                {
                    if (uinput != null) { uinput.Text = uname; pinput.Focus(); }
                };
                quicks.Controls.Add(bRole);
            }
            // This hint is added only when meta has loaded and reports built-in accounts as off.
            // With no meta yet, nothing is added here.
            if (h.Meta != null && !Json.B(h.Meta, "builtinEnabled"))
                quicks.Controls.Add(Lab("（未启用内置演示账号：请在下方创建第一个管理员）", FS, Color.FromArgb(180, 83, 9)));
            root.Controls.Add(quicks, 0, 1);

            TableLayoutPanel form = new TableLayoutPanel();
            form.AutoSize = true; form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Column 0 holds the captions, column 1 stretches for the inputs, and column 2 fits
            // the login button. The username box spans columns 1 and 2 because its row has no
            // button.
            form.ColumnCount = 3; form.Width = 640;
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.Controls.Add(Lab("用户名", F, Color.Black), 0, 0);
            uinput = new TextBox(); uinput.Font = F; uinput.Width = 260;
            form.Controls.Add(uinput, 1, 0);
            form.SetColumnSpan(uinput, 2);
            form.Controls.Add(Lab("口令", F, Color.Black), 0, 1);
            pinput = new TextBox(); pinput.Font = F; pinput.Width = 260; pinput.UseSystemPasswordChar = true;
            form.Controls.Add(pinput, 1, 1);
            Button loginBtn = new Button();
            loginBtn.Text = "登录"; loginBtn.Font = FB;
            loginBtn.BackColor = BLUE; loginBtn.ForeColor = Color.White;
            loginBtn.FlatStyle = FlatStyle.Flat; loginBtn.AutoSize = true;
            loginBtn.Padding = new Padding(14, 5, 14, 5);
            form.Controls.Add(loginBtn, 2, 1);
            errbox = new Label(); errbox.Font = F; errbox.ForeColor = Color.FromArgb(185, 28, 28);
            errbox.AutoSize = true; errbox.MaximumSize = new Size(620, 0);
            errbox.Visible = false;
            // The error label spans all three columns of row 2 and stays hidden until a validation
            // or server error is shown in it.
            form.Controls.Add(errbox, 0, 2);
            form.SetColumnSpan(errbox, 3);
            // With no meta the policy line stays an empty label. Otherwise its numbers are read
            // from meta's policy section.
            string pol = "";
            if (h.Meta != null)
            {
                IDictionary<string, object> pp = Json.D(Json.G(h.Meta, "policy"));
                pol = "口令 ≥ " + Json.I(pp, "passwordMinLength") + " 位 · 失败 " + Json.I(pp, "maxFailedLogins") + " 次锁定 " + Json.I(pp, "lockoutMinutes") + " 分钟 · 会话空闲 " + Json.I(pp, "idleTimeoutMinutes") + " 分钟超时 · 签名双要素（口令+一次性验证码）";
            }
            Label polL = Lab(pol, FS, MUT);
            form.Controls.Add(polL, 0, 3);
            form.SetColumnSpan(polL, 3);
            root.Controls.Add(form, 0, 2);

            string tip = "";
            // With built-in accounts on, the tip shows the demo password from meta. In every other
            // case, including meta not loaded yet, it shows the first-administrator hint.
            if (h.Meta != null && Json.B(h.Meta, "builtinEnabled"))
                tip = "演示账号统一口令：" + Json.S(h.Meta, "demoPassword") + "（登录页身份按钮可自动填入用户名；演示口令是已标注的风险，真实环境每人独立凭证）";
            else tip = "首次使用请先创建系统管理员账号（用户名 3-32 位字母/数字/._-）。";
            Label tipL = Lab(tip, FS, MUT);
            root.Controls.Add(tipL, 0, 3);

            // The connecting note is added only while meta is missing and sits in the stretching
            // last row.
            if (h.Meta == null)
                root.Controls.Add(Lab("正在连接本机服务…", FS, MUT), 0, 4);

            p.Controls.Add(root);

            // 回车登录；登录按钮
            pinput.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) loginBtn.PerformClick(); };
            // Enter in the password box goes through PerformClick, so keyboard and mouse
            // submission run the same checks.
            loginBtn.Click += delegate(object s, EventArgs e)
            {
                // The username is trimmed but the password is sent as typed, so spaces in it
                // count. An empty value in either field stops the request before it is sent.
                string u = uinput.Text.Trim();
                string pw = pinput.Text;
                if (u.Length == 0 || pw.Length == 0) { Fail(errbox, "请输入用户名与口令。"); errbox.Visible = true; return; }
                // The button stays disabled while the request is out and is enabled again in both
                // callbacks. This keeps a second submission from starting meanwhile.
                loginBtn.Enabled = false;
                Safe.Fetch(delegate
                {
                    Dictionary<string, object> body = new Dictionary<string, object>();
                    body["username"] = u; body["password"] = pw;
                    return h.Api.Post("/api/auth/login", body);
                }, delegate(object o)
                {
                    loginBtn.Enabled = true;
                    IDictionary<string, object> rj = Json.D(o);
                    // ok is compared as text in both capitalisations, so a boolean true written
                    // either way is accepted. Any other reply re-enables the button and leaves the
                    // form as it is.
                    if (rj != null && (Json.S(rj, "ok") == "True" || Json.S(rj, "ok") == "true"))
                    {
                        IDictionary<string, object> me = Json.D(Json.G(rj, "user"));
                        // The user object from the reply is passed to EnterShell, which takes over
                        // from the login page.
                        win.EnterShell(me);
                    }
                }, delegate(string msg)
                {
                    loginBtn.Enabled = true;
                    Fail(errbox, msg); errbox.Visible = true;
                    // On failure the password is cleared and focused for another try, and the
                    // username is kept.
                    pinput.Text = ""; pinput.Focus();
                });
            };
        }

        /// <summary>
        /// A null or empty subtitle is skipped, and then only the title is added.
        /// </summary>
        static void PageHead(Host h, Panel p, string title, string sub)
        {
            // Controls docked to Top stack in reverse order of addition. Later additions to the
            // same panel appear above earlier ones, so the subtitle is added before the title.
            if (sub != null && sub.Length > 0)
                p.Controls.Add(Lab(sub, FS, MUT).AsDockTop());
            p.Controls.Add(new Label { Text = title, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 2, 0, 2) });
        }
        // Empties a page or a detail pane that is rebuilt, disposing what it held so the handles of
        // the old controls are released.
        internal static void ClearDisposing(Control c)
        {
            while (c.Controls.Count > 0) c.Controls[0].Dispose();
        }

        /// <summary>
        /// Docks the label to the top with 4 units of bottom padding and returns the same label, so
        /// it can be added inline.
        /// </summary>
        static Label AsDockTop(this Label l)
        {
            l.Dock = DockStyle.Top;
            l.Padding = new Padding(0, 0, 0, 4);
            return l;
        }

        // ===== 工作台 =====
        public static void ShowHome(Host h, Panel p)
        {
            // Content has to be present before the counts below read h.Content, so it is loaded
            // first.
            LoadContent(h);
            FlowLayoutPanel f = new FlowLayoutPanel();
            // The column is top-down, does not wrap and scrolls. Its children keep their fixed
            // 1180 width instead of stretching.
            f.Dock = DockStyle.Fill; f.FlowDirection = FlowDirection.TopDown; f.WrapContents = false;
            f.AutoScroll = true; f.Padding = new Padding(0);
            p.Controls.Add(f);

            f.Controls.Add(Lab("PriteTor · CRA/CRC 临床试验工作台", new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), Color.Black));
            f.Controls.Add(Lab("辅助临床监查员（CRA）与临床协调员（CRC）理解并执行药物临床试验工作流程。参照 ICH E6(R2) 与中国 GCP 2020 · 本地运行 · 账号隔离 · 权限服务端强制", FS, MUT));
            GroupBox me = new GroupBox();
            me.Text = "当前账号"; me.Font = FB; me.Width = 1180; me.Height = 96;
            // isDemo only adds a marker after the role. The role text comes from RoleLabel, so it
            // falls back to the role code.
            Label l1 = Lab("姓名：" + Json.S(h.Me, "fullName") + "   账号：@" + h.UserName + "   角色：" + RoleLabel(h, h.Role) + (Json.B(h.Me, "isDemo") ? "（演示账号）" : ""), F, Color.Black);
            // The three labels in the account box are placed at fixed positions 24 units apart,
            // not by a layout panel.
            l1.Location = new Point(12, 22); me.Controls.Add(l1);
            ArrayList perms = Json.A(Json.G(h.Me, "permissions"));
            string permText = "";
            if (perms != null)
                foreach (object pm in perms) permText = permText + "  " + Convert.ToString(pm);
            Label l2 = Lab("权限：" + permText.Trim(), FS, MUT);
            l2.Location = new Point(12, 46); me.Controls.Add(l2);
            Label l3 = Lab("切换身份 = 窗口右下角「退出登录」，再用其他演示账号登录（角色由账号决定，职责分离）。", FS, MUT);
            l3.Location = new Point(12, 70); me.Controls.Add(l3);
            f.Controls.Add(me);

            FlowLayoutPanel stats = new FlowLayoutPanel();
            stats.FlowDirection = FlowDirection.LeftToRight; stats.WrapContents = true;
            stats.Width = 1180; stats.Height = 84; stats.Padding = new Padding(0, 6, 0, 0);
            f.Controls.Add(stats);

            // Tasks, ticks and quiz scores come from the user's state in h.State. The totals they
            // are shown against come from h.Content.
            IDictionary<string, object> st = Json.D(h.State);
            ArrayList tasks = Json.A(Json.G(st, "tasks"));
            int taskCount = tasks != null ? tasks.Count : 0;
            IDictionary<string, object> cl = Json.D(Json.G(st, "checklists"));
            int checkedN = 0, totalN = 0;
            IDictionary<string, object> clj = Json.D(Json.G(h.Content, "checklists"));
            ArrayList clArr = Json.A(Json.G(clj, "checklists"));
            if (clArr != null)
                foreach (object cc in clArr)
                {
                    IDictionary<string, object> dd = Json.D(cc);
                    ArrayList its = Json.A(Json.G(dd, "items"));
                    totalN += its != null ? its.Count : 0;
                    // Ticks are looked up by each content checklist's id, so ticks stored under
                    // ids that are not in content are not counted. For example, checklists of 10
                    // and 8 items with 3 ticked in the first show 3 / 18.
                    IDictionary<string, object> ch = Json.D(Json.G(cl, Json.S(dd, "id")));
                    if (ch != null) { ArrayList ck = Json.A(Json.G(ch, "checked")); checkedN += ck != null ? ck.Count : 0; }
                }
            IDictionary<string, object> qz = Json.D(Json.G(st, "quiz"));
            IDictionary<string, object> best = Json.D(Json.G(qz, "best"));
            // Best scores are kept per key. cra and crc read their own key and any other role
            // reads all, and a missing best counts as 0.
            string bKey = h.Role == "cra" ? "cra" : (h.Role == "crc" ? "crc" : "all");
            long bestN = best != null ? Json.I(best, bKey) : 0;
            long qTotal = 0;
            ArrayList qas = Json.A(Json.G(Json.D(Json.G(h.Content, "quiz")), "questions"));
            if (qas != null) qTotal = qas.Count;
            ArrayList wfArr = Json.A(Json.G(Json.D(Json.G(h.Content, "workflows")), "workflows"));
            long wfN = wfArr != null ? wfArr.Count : 0;
            AddStat(stats, "我的任务", taskCount.ToString());
            AddStat(stats, "核查清单已勾选", checkedN + " / " + totalN);
            AddStat(stats, "场景练习最佳", bestN + " / " + qTotal);
            AddStat(stats, "可执行工作流", wfN + " 条");

            // 学习路线：从「为什么」起步
            GroupBox routeBox = new GroupBox();
            routeBox.Text = "学习路线"; routeBox.Font = FB; routeBox.Width = 1180; routeBox.Height = 54;
            f.Controls.Add(routeBox);
            // The route buttons sit at fixed x positions inside a 54-high box and navigate through
            // h.Nav using keys that Show handles.
            Button lp1 = Btn("① 理念课堂（为什么）", delegate { h.Nav("learn"); }, false);
            lp1.Location = new Point(12, 20); routeBox.Controls.Add(lp1);
            Button lp2 = Btn("② 试验生命周期（全局）", delegate { h.Nav("lifecycle"); }, false);
            lp2.Location = new Point(170, 20); routeBox.Controls.Add(lp2);
            Button lp3 = Btn("③ 岗位手册 · 核查清单 · 工作流（动手）", delegate { h.Nav("workflow"); }, false);
            lp3.Location = new Point(330, 20); routeBox.Controls.Add(lp3);
            string todayTip = "· 先读「理念课堂」建立认知 → 用「场景练习」检验 → 用「案例学习」复盘。";
            // The tip starts as the general line and is replaced only for cra, crc and qa. Every
            // other role sees the general line.
            if (h.Role == "cra") todayTip = "一句话：CRA 的价值 = 亲眼核对 + 问题闭环。\n准备监查访视 → CRA 手册；现场核查 → 核查清单·SDV；访视后 → 工作流执行·监查访视闭环 + 文件模板·随访信。";
            else if (h.Role == "crc") todayTip = "一句话：CRC 的价值 = 安排到位 + 记录同步。\n有访视 → 核查清单·CRC 访视循环；录入前 → 核查清单·SDV 对照；SAE 线索 → 核查清单·SAE 报告；跟进上报 → 工作流执行·SAE 上报与跟踪。";
            else if (h.Role == "qa") todayTip = "一句话：QA 的价值 = 独立复核（提出人不能自己关闭）。\n今天：工作流执行 · 查看等关闭/放行的记录，用 demo_qa 登录执行 🔒 独立复核步骤；账号与权限 · 查看安全日志。";
            GroupBox todayBox = new GroupBox();
            todayBox.Text = "今日要点（角色：" + RoleLabel(h, h.Role) + "）"; todayBox.Font = FB; todayBox.Width = 1180; todayBox.Height = 120;
            f.Controls.Add(todayBox);
            Label todayText = Lab(todayTip, F, Color.FromArgb(51, 69, 90));
            todayText.Location = new Point(12, 24); todayBox.Controls.Add(todayText);

            IDictionary<string, object> concepts = Json.D(Json.G(h.Content, "concepts"));
            f.Controls.Add(Lab("免责声明：" + Json.S(concepts, "regDisclaimer"), FS, MUT));
        }
        /// <summary>
        /// Each stat is a 270-wide box with a 10-unit right margin, so four fit in the 1180-wide
        /// row: 4 × 280 = 1120. The value is placed at a fixed point inside the box.
        /// </summary>
        static void AddStat(FlowLayoutPanel stats, string label, string value)
        {
            GroupBox g = new GroupBox(); g.Text = label; g.Font = FS; g.Width = 270; g.Height = 64; g.Margin = new Padding(0, 0, 10, 0);
            Label v = new Label(); v.Text = value; v.Font = new Font("Cascadia Mono", 15f, FontStyle.Bold); v.ForeColor = BLUE; v.AutoSize = true; v.Location = new Point(10, 22);
            g.Controls.Add(v);
            stats.Controls.Add(g);
        }
    }
}
