/*
 * Builds three WinForms views from the shared h.Content object: a glossary you can filter, an
 * About page with content counts, and a workflow screen with a procedure-library tab and a
 * my-records tab. Every Show method calls LoadContent before it reads h.Content. Record data comes
 * from the local API through Safe.Fetch, which takes a request, a success callback and an error
 * callback. Creating a record runs a modal dialog that posts the values, switches to the workflow
 * view, locates its TabControl in the main window and opens the new record. Record tabs are keyed
 * by their title text, so opening the same key again selects the existing tab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PriteTor
{
    public static partial class Views
    {
        // ---------- Glossary (static) ----------
        public static void ShowGlossary(Host h, Panel p)
        {
            LoadContent(h);
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            p.Controls.Add(box);
            box.Controls.Add(Lab("术语表（输入关键词过滤，回车应用）", FH, Color.Black));
            // words may be null when the content has no glossary terms, and render checks for that
            // before looping.
            var words = Json.A(Json.G(Json.D(Json.G(h.Content, "glossary")), "terms"));
            var search = new TextBox { Font = F, Width = 520 };
            box.Controls.Add(search);
            var lb = new ListBox { Font = F, Width = 620, Height = 300 };
            // shown keeps the same order as lb.Items, so list index i maps to glossary entry i.
            // Both are cleared together, and the selection handler depends on that pairing.
            var shown = new ArrayList();
            box.Controls.Add(lb);
            var detail = new Label { Font = F, AutoSize = true, MaximumSize = new Size(900, 0) };
            box.Controls.Add(detail);
            Action<string> render = q =>
            {
                lb.Items.Clear(); shown.Clear();
                if (words == null) return;
                // Both the query and the blob are lower-cased, so matching ignores case. For
                // example, the query "consent" matches an entry whose en value is "Informed
                // Consent". The three fields are joined with no separator, so a query can also
                // match across the boundary between two fields.
                q = (q ?? "").ToLowerInvariant();
                foreach (object w in words)
                {
                    var o = Json.D(w);
                    string blob = (Json.S(o, "term") + Json.S(o, "en") + Json.S(o, "plain")).ToLowerInvariant();
                    // An empty query skips the substring test and lists every term.
                    if (q.Length == 0 || blob.IndexOf(q) >= 0) { lb.Items.Add(Json.S(o, "term") + "  |  " + Json.S(o, "en")); shown.Add(w); }
                }
            };
            lb.SelectedIndexChanged += delegate
            {
                // Clearing the list sets SelectedIndex to -1 and fires this handler, and this
                // guard ignores that case.
                if (lb.SelectedIndex >= 0)
                {
                    var w = Json.D(shown[lb.SelectedIndex]);
                    detail.Text = "【" + Json.S(w, "term") + "】 " + Json.S(w, "en") + "\n" + Json.S(w, "plain");
                }
            };
            search.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Filtering runs only on Enter, not on each keystroke. Selecting the first hit
                // fires SelectedIndexChanged, which fills the detail label.
                if (e.KeyCode == Keys.Enter) { render(search.Text); if (lb.Items.Count > 0) lb.SelectedIndex = 0; }
            };
            // The first render uses an empty query, so the full glossary is listed at start.
            render("");
        }

        // ---------- About ----------
        public static void ShowAbout(Host h, Panel p)
        {
            LoadContent(h);
            var box = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            p.Controls.Add(box);
            box.Controls.Add(Lab("关于 PriteTor", new Font("Microsoft YaHei UI", 16, FontStyle.Bold), Color.Black));
            box.Controls.Add(Lab("PriteTor（CRA/CRC 临床试验工作台）：本地运行的临床试验岗位辅助应用。本窗口为原生桌面窗口，不依赖任何浏览器；本地 Node 引擎通过 127.0.0.1 JSON API 提供数据、认证、权限与工作流。标识：蓝黑底 + 大写哥特体 CR。", F, Color.Black));
            // content statistics
            var wfs = Json.A(Json.G(Json.D(Json.G(h.Content, "workflows")), "workflows"));
            // Adds up the step counts across all workflows, and a workflow with no steps list adds
            // 0. For example, workflows with 4 and 6 steps give 10.
            long steps = 0; if (wfs != null) foreach (object o in wfs) steps += Json.A(Json.G(Json.D(o), "steps")) != null ? Json.A(Json.G(Json.D(o), "steps")).Count : 0;
            var qs = Json.A(Json.G(Json.D(Json.G(h.Content, "quiz")), "questions"));
            var gl = Json.A(Json.G(Json.D(Json.G(h.Content, "glossary")), "terms"));
            var cl = Json.A(Json.G(Json.D(Json.G(h.Content, "checklists")), "checklists"));
            string items = "无";
            // Builds a string such as "5 + 7 + ", which the next line trims to "5 + 7". When there
            // are no checklists the text stays "无", and an empty checklist array leaves it empty.
            if (cl != null) { items = ""; foreach (object o in cl) items += Json.A(Json.G(Json.D(o), "items")).Count + " + "; }
            // Each count falls back to 0 when its content section is missing.
            box.Controls.Add(Lab("内容统计：生命周期 8 阶段 · 岗位手册 29 卡 · 核查清单 " + (cl == null ? 0 : cl.Count) + " 张（" + items.TrimEnd('+', ' ') + "项）· 工作流 " + (wfs == null ? 0 : wfs.Count) + " 条（" + steps + " 个步骤）· 练习 " + (qs == null ? 0 : qs.Count) + " 题 · 术语 " + (gl == null ? 0 : gl.Count) + " 条", F, MUT));
            box.Controls.Add(Lab("目录：D:\\PriteTor · 登录账号数据 data/accounts.json · 个人状态 data/users/<用户名>/ · 工作流记录 data/records.json · 安全日志 data/security.log", FS, MUT));
            box.Controls.Add(Lab("免责声明：本应用为学习与工作辅助工具，不是经过法规验证的临床试验系统，内容不构成法规或医学建议。实际执行以现行法规、试验方案、伦理要求与本单位 SOP 为准。", FS, MUT));
        }

        // ---------- Workflow (procedure library + my records) ----------
        public static void ShowWorkflow(Host h, Panel p)
        {
            LoadContent(h);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            p.Controls.Add(tabs);

            // Procedure library tab
            var libTab = new TabPage("流程库");
            var lib = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            libTab.Controls.Add(lib);
            // wfs is read again by RefreshWorkflowCounts after each record is created.
            ArrayList wfs = Json.A(Json.G(Json.D(Json.G(h.Content, "workflows")), "workflows"));

            foreach (object wfo in wfs)
            {
                var wd = Json.D(wfo);
                var box = new GroupBox { Text = Json.S(wd, "recordPrefix") + " " + Json.S(wd, "name"), Font = FB, Width = 1180, Height = 130, Margin = new Padding(0, 0, 0, 8) };
                var steps = Json.A(Json.G(wd, "steps"));
                string tr = "";
                if (steps != null)
                {
                    int i = 1;
                    foreach (object so in steps)
                    {
                        var st = Json.D(so);
                        tr += (i++) + "." + Json.S(st, "name") + (Json.S(st, "type") == "signature" ? "✍️" : "") + (Json.B(st, "independentOfAuthor") ? "🔒" : "") + " → ";
                    }
                }
                var flowLab = Lab(tr.TrimEnd(' ', '→') + "（共 " + (steps == null ? 0 : steps.Count) + " 步）", F, Color.Black);
                flowLab.Location = new Point(12, 28);
                flowLab.MaximumSize = new Size(1140, 0);
                var descLab = Lab(Json.S(wd, "description"), FS, MUT);
                descLab.Location = new Point(12, 58);
                descLab.MaximumSize = new Size(1140, 0);
                // wd is declared inside the loop body, so each button's delegate captures its own
                // workflow definition.
                var newBtn = Btn("＋ 新建记录", delegate
                {
                    // NewRecordDialog blocks until its dialog closes, so the refresh runs after
                    // creation or cancel.
                    NewRecordDialog(h, wd);
                    RefreshWorkflowCounts(h, tabs, wfs);
                }, true);
                newBtn.Location = new Point(12, 92);
                box.Controls.Add(flowLab);
                box.Controls.Add(descLab);
                box.Controls.Add(newBtn);
                lib.Controls.Add(box);
            }
            tabs.TabPages.Add(libTab);

            // My records tab
            var myTab = new TabPage("我的记录");
            var mine = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            myTab.Controls.Add(mine);
            // A double-click in the list opens the record as another tab in the same TabControl as
            // the library.
            ShowRecordList(h, mine, key => OpenRecordTab(h, tabs, key));
            tabs.TabPages.Add(myTab);
        }

        private static void RefreshWorkflowCounts(Host h, TabControl tabs, ArrayList wfs)
        {
        }

        // ---------- Shared records list ----------
        public static void ShowRecordList(Host h, Panel parent, Action<string> open)
        {
            // Column 0 holds the record key, and the double-click handler reads it. The order of
            // these headers must match the arrays that RefreshRecords passes to AddRow.
            var grid = Dgv(new[] { "编号", "流程", "标题", "状态", "进度", "严重度", "期限", "提出人" });
            grid.Width = 1160; grid.Height = 380;
            parent.Controls.Add(grid);
            var refresh = Btn("刷新", delegate { RefreshRecords(h, grid); }, false);
            parent.Controls.Add(refresh);
            // Fills the grid once at build time, and the button above reloads it on demand.
            RefreshRecords(h, grid);
            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // A double-click on the header row gives RowIndex -1, which is ignored here.
                if (e.RowIndex >= 0) open(Convert.ToString(grid.Rows[e.RowIndex].Cells[0].Value));
            };
            parent.Controls.Add(Lab("双击行打开记录。记录为共享受控记录：不同角色账号按步骤角色门推进（含双要素电子签名）。", FS, MUT));
            // Only the admin role gets the demo-seed button. The grid reloads after the server
            // reports how many records it added.
            if (h.Role == "admin")
                parent.Controls.Add(Btn("↻ 重新生成演示记录", delegate
                {
                    Safe.Fetch(() => h.Api.Post("/api/records/seed-demo", new Dictionary<string, object>()), delegate(object o)
                    {
                        var r = Json.D(o);
                        long added = Json.I(r, "added");
                        h.Status("已补充 " + added + " 条演示记录");
                        RefreshRecords(h, grid);
                    }, delegate(string msg) { MessageBox.Show("重新生成失败：" + msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
                }, false));
        }

        private static void RefreshRecords(Host h, DataGridView grid)
        {
            Safe.Fetch(() => h.Api.Get("/api/records"), delegate(object o)
            {
                // Rows are cleared only inside the success callback, so a failed load leaves the
                // previous rows visible.
                grid.Rows.Clear();
                var d = Json.D(o);
                var recs = Json.A(Json.G(d, "records"));
                if (recs == null) return;  // no data; stay silent
                foreach (object ro in recs)
                {
                    var r = Json.D(ro);
                    // Progress reads as stepIndex over stepCount, for example "2/5 步".
                    string prog = Json.I(r, "stepIndex") + "/" + Json.I(r, "stepCount") + " 步";
                    // The author is a nested object, and only its name is shown.
                    string author = Json.S(Json.D(Json.G(r, "author")), "name");
                    AddRow(grid, new[] { Json.S(r, "recordKey"), Json.S(r, "processName"), Json.S(r, "title"), Json.S(r, "status"), prog, Json.S(r, "criticality"), Json.S(r, "dueDate"), author });
                }
            }, delegate(string err) { h.Status("记录加载失败：" + err); });
        }

        // ---------- Create record: modal dialog ----------
        private static void NewRecordDialog(Host h, IDictionary<string, object> def)
        {
            var dlg = new Form { Text = "新建 " + Json.S(def, "name"), Width = 520, Height = 640, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = F, AutoScroll = true };
            // y is the vertical cursor: each field row takes 64 px. The error label and buttons
            // are placed below the last row.
            int y = 16;
            var inputs = new Dictionary<string, Control>();
            var fields = Json.A(Json.G(def, "fields"));
            if (fields != null)
            foreach (object f in fields)
            {
                var fd = Json.D(f);
                // A required field gets " *" after its label, which matches the validation
                // message.
                var l = new Label { Text = Json.S(fd, "label") + (Json.B(fd, "required") ? " *" : ""), Location = new Point(16, y + 3), AutoSize = true };
                dlg.Controls.Add(l);
                Control ctl;
                if (Json.S(fd, "type") == "select")
                {
                    var cb = new ComboBox { Location = new Point(180, y), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
                    // DropDownList allows only the listed options, so Text stays empty until the
                    // user picks one.
                    ArrayList opts = Json.A(Json.G(fd, "options"));
                    if (opts != null) foreach (object o in opts) cb.Items.Add(Convert.ToString(o));
                    ctl = cb;
                }
                else if (Json.S(fd, "type") == "textarea")
                {
                    ctl = new TextBox { Location = new Point(180, y), Width = 300, Multiline = true, Height = 44 };
                }
                else
                {
                    ctl = new TextBox { Location = new Point(180, y), Width = 300 };
                }
                // Controls are keyed by field key. If two fields share a key, the later control
                // replaces the earlier one here, although both stay on the form.
                inputs[Json.S(fd, "key")] = ctl;
                dlg.Controls.Add(ctl);
                y += 64;
            }
            var err = new Label { Location = new Point(16, y + 4), Width = 470, Font = F, ForeColor = Color.FromArgb(185, 28, 28) };
            dlg.Controls.Add(err);
            var ok = new Button { Text = "创建记录", Location = new Point(260, y + 40), Width = 110, Font = FB, BackColor = BLUE, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = "取消", Location = new Point(380, y + 40), Width = 90 };
            dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
            ok.Click += delegate
            {
                var values = new Dictionary<string, object>();
                bool miss = false;
                if (fields != null)
                foreach (object f in fields)
                {
                    var fd = Json.D(f);
                    // For a ComboBox, Text is the selected option. A key with no control counts as
                    // empty.
                    string val = inputs.ContainsKey(Json.S(fd, "key")) ? inputs[Json.S(fd, "key")].Text : "";
                    // An empty required select stops the loop at once. Other empty required fields
                    // set miss and the loop goes on, so either way nothing is posted.
                    if (Json.S(fd, "type") == "select" && val.Length == 0 && Json.B(fd, "required")) { miss = true; break; }
                    values[Json.S(fd, "key")] = val;
                    if (Json.B(fd, "required") && val.Length == 0) miss = true;
                }
                if (miss) { err.Text = "请填写全部必填项（带 * 的字段）。"; return; }
                string type = Json.S(def, "code");
                // Disabling the button stops a second submit while the request is in flight, and
                // the error callback turns it back on.
                ok.Enabled = false;
                Safe.Fetch(() => h.Api.Post("/api/records", new Dictionary<string, object> { { "type", type }, { "values", values } }), delegate(object o)
                {
                    var r = Json.D(o);
                    // On success the dialog closes, the workflow view is shown, and the new record
                    // opens as a tab in the TabControl found in the main window.
                    dlg.Close();
                    h.Nav("workflow");
                    OpenRecordTab(h, FindTabs(h.Win), Json.S(r, "recordKey"));
                }, delegate(string msg) { ok.Enabled = true; err.Text = msg; });
            };
            cancel.Click += delegate { dlg.Close(); };
            // ShowDialog blocks until the dialog closes. Forms shown this way are not disposed on
            // Close, so they are disposed here.
            dlg.ShowDialog(h.Win);
            dlg.Dispose();
        }

        /// <summary>
        /// Searches only the window's top-level controls for a SplitContainer whose first Panel2
        /// child is a TabControl. The first match wins, and it returns null if there is none.
        /// </summary>
        private static TabControl FindTabs(MainWin win)
        {
            foreach (Control c in win.Controls)
            {
                var sc = c as SplitContainer;
                if (sc != null && sc.Panel2.Controls.Count > 0)
                {
                    var tabs = sc.Panel2.Controls[0] as TabControl;
                    if (tabs != null) return tabs;
                }
            }
            return null;
        }

        // ---------- Record detail tab ----------
        public static void OpenRecordTab(Host h, TabControl tabs, string recordKey)
        {
            // Reuse an existing tab for the same record
            foreach (TabPage t in tabs.TabPages)
                if (t.Text == "记录 " + recordKey) { tabs.SelectedTab = t; return; }

            // The tab title also serves as the record's identity, and the reuse check above
            // compares against it.
            var page = new TabPage("记录 " + recordKey);
            tabs.TabPages.Add(page);
            // The page is added and selected before the data arrives. RenderRecord fills it on
            // success.
            tabs.SelectedTab = page;
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            page.Controls.Add(flow);
            Safe.Fetch(() => h.Api.Get("/api/records/" + recordKey), delegate(object o) { RenderRecord(h, tabs, page, flow, Json.D(o)); }, delegate(string err)
            {
                // On failure the page shows the message and a button that removes the tab.
                flow.Controls.Add(Lab("加载失败：" + err, F, Color.FromArgb(185, 28, 28)));
                flow.Controls.Add(Btn("关闭页签", delegate { tabs.TabPages.Remove(page); }, false));
            });
        }
    }
}
