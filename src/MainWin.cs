using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PriteTor
{
    // 主窗口：登录页与工作台外壳（左侧导航 + 右侧页面 + 底部状态栏）
    public class MainWin : Form
    {
        /// <summary>
        /// Each pair is a page key and its list label. The list box index equals the array index,
        /// which is how the selection handler and Navigate translate between a list row and a key.
        /// </summary>
        static readonly string[][] NavItems = {
            new[] { "home", "工作台" }, new[] { "learn", "理念课堂" }, new[] { "lifecycle", "试验生命周期" },
            new[] { "cra", "CRA 手册" }, new[] { "crc", "CRC 手册" }, new[] { "checklists", "核查清单" },
            new[] { "workflow", "工作流执行" }, new[] { "subjects", "受试者管理" }, new[] { "documents", "研究文档" },
            new[] { "tasks", "任务台" }, new[] { "templates", "文件模板" }, new[] { "regs", "法规速查" },
            new[] { "quiz", "场景练习" }, new[] { "cases", "案例学习" }, new[] { "glossary", "术语表" },
            new[] { "security", "账号与权限" }, new[] { "about", "关于" }
        };

        readonly Host h;
        SplitContainer split;
        ListBox nav;
        ToolStripStatusLabel statusText;
        /// <summary>
        /// Set while Navigate moves the selection itself, so the SelectedIndexChanged handler does
        /// not call Navigate a second time and rebuild the page twice.
        /// </summary>
        bool navigating;

        /// <summary>
        /// Tests read these two flags to tell which view is showing. ShowLoginView and EnterShell
        /// always set them to opposite values.
        /// </summary>
        public bool LoginShown;
        public bool ShellShown;
        /// <summary>为 true 时关闭窗口即真正关闭；否则用户关闭只隐藏到托盘。</summary>
        public bool AllowClose;
        public NotifyIcon Tray;

        public MainWin(string port, string root)
        {
            Text = Program.AppNameEn;
            Icon = Program.MakeIcon();
            Size = new Size(1440, 900);
            StartPosition = FormStartPosition.CenterScreen;
            Font = Views.F;
            BackColor = Color.White;
            h = new Host { Win = this, Api = new ApiClient { BaseUrl = "http://127.0.0.1:" + port } };
            // A failed meta request is only logged; Meta stays null and the login view still
            // opens.
            try { h.Meta = Json.D(h.Api.Get("/api/meta")); }
            catch (Exception e) { Program.LogLine("meta: " + e.Message); }
            ShowLoginView();
        }

        void ShowLoginView()
        {
            SuspendLayout();
            Controls.Clear();
            var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(p);
            Views.ShowLogin(this, h, p);
            ResumeLayout();
            LoginShown = true;
            ShellShown = false;
        }

        public void EnterShell(IDictionary<string, object> user)
        {
            h.Me = user;
            h.UserName = Json.S(user, "username");
            h.Role = Json.S(user, "role");
            // A failed request or a response that is not a JSON object gives an empty dictionary,
            // so the views can always read from and write into State.
            try { h.State = Json.D(h.Api.Get("/api/state")) ?? new Dictionary<string, object>(); }
            catch (Exception e) { h.State = new Dictionary<string, object>(); Program.LogLine("state: " + e.Message); }

            SuspendLayout();
            Controls.Clear();
            split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 170 };
            nav = new ListBox { Dock = DockStyle.Fill, Font = Views.F, IntegralHeight = false, ItemHeight = 26, BorderStyle = BorderStyle.None };
            foreach (string[] item in NavItems) nav.Items.Add(item[1]);
            nav.SelectedIndexChanged += delegate { if (!navigating && nav.SelectedIndex >= 0) Navigate(NavItems[nav.SelectedIndex][0]); };
            split.Panel1.Controls.Add(nav);
            split.Panel2.Padding = new Padding(12, 8, 12, 8);
            split.Panel2.AutoScroll = true;

            var strip = new StatusStrip();
            statusText = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            var account = new ToolStripStatusLabel("@" + h.UserName + " · " + Views.RoleLabel(h, h.Role));
            var logout = new ToolStripButton("退出登录");
            logout.Click += delegate { Logout(); };
            strip.Items.AddRange(new ToolStripItem[] { statusText, account, logout });

            Controls.Add(split);
            // The strip is added after the split. Docking lays out the last-added control first,
            // so the strip takes the bottom edge and the split fills the rest.
            Controls.Add(strip);
            ResumeLayout();
            split.SplitterDistance = 170;
            LoginShown = false;
            ShellShown = true;
            Navigate("home");
        }

        public void Navigate(string key)
        {
            Views.ClearDisposing(split.Panel2);
            navigating = true;
            // An unknown key gives index -1. That clears the list selection, but Views.Show is
            // still called with the key.
            nav.SelectedIndex = Array.FindIndex(NavItems, it => it[0] == key);
            navigating = false;
            Views.Show(this, h, key, split.Panel2);
        }

        public void SetStatus(string text) { if (statusText != null) statusText.Text = text; }

        public void Logout()
        {
            // A failed logout request is only logged; the local session is cleared regardless.
            try { h.Api.Post("/api/auth/logout", new Dictionary<string, object>()); }
            catch (Exception e) { Program.LogLine("logout: " + e.Message); }
            h.Me = null; h.UserName = ""; h.Role = "";
            h.State = new Dictionary<string, object>();
            // The status label is about to be discarded with the shell, so it is nulled here.
            // SetStatus then does nothing until the next EnterShell creates a new strip.
            statusText = null;
            ShowLoginView();
        }

        public void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Safe.Anchor is set only once the window has been shown and so has a handle. A window
            // that is never shown never becomes the anchor through this path.
            Safe.Anchor = this;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close is turned into a hide only when the user initiates it, AllowClose is false,
            // and a tray icon exists to bring the window back. Every other close goes through
            // normally.
            if (!AllowClose && Tray != null && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Drives the login view for tests: the first TextBox found receives the user name, the
        /// second the password, and then the 登录 button is clicked. This only works while the login
        /// view is showing; otherwise the list or the button reference stays empty.
        /// </summary>
        public void UITestLogin(string user, string password)
        {
            var boxes = new List<TextBox>();
            Button login = null;
            Find(this, boxes, ref login);
            boxes[0].Text = user;
            boxes[1].Text = password;
            login.PerformClick();
        }

        /// <summary>
        /// Searches depth-first through all child controls, so the text boxes are collected in the
        /// order of the controls collections.
        /// </summary>
        static void Find(Control parent, List<TextBox> boxes, ref Button login)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is TextBox) boxes.Add((TextBox)c);
                else if (c is Button && c.Text == "登录") login = (Button)c;
                Find(c, boxes, ref login);
            }
        }

        public bool UITestNavigate(string key)
        {
            // An exception while building a page is logged and reported as false, so tests can
            // assert that every page opens.
            try { Navigate(key); return true; }
            catch (Exception e) { Program.LogLine("navigate " + key + ": " + e.Message); return false; }
        }
    }
}
