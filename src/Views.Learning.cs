/*
 * Builds three WinForms learning views from the content held on a Host: a six-tab concept course,
 * a phase-by-phase lifecycle browser, and a searchable task handbook for one role. Each public
 * Show method calls LoadContent before it reads h.Content, then adds its controls to the supplied
 * panel p. The lifecycle and handbook views both put a ListBox on the left and a FlowLayoutPanel
 * on the right. A local lambda redraws the right side whenever the selection changes, calling
 * ClearDisposing on it first. The handbook also reads the "checklists" node so that each task's
 * tool ids can be shown by title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PriteTor
{
    // 第 1 讲 培训教育 / 第 2 讲 角色时间线 / 第 3 讲 每日管理手册（单角色：CRA 或 CRC）
    public static partial class Views
    {
        /// <summary>① 三个角色 → ② 一张表看懂（可滚动）→ ③ GCP 十三条原则 → ④ ALCOA+ → ⑤ 受试者权益 → ⑥ 免责声明</summary>
        public static void ShowLearn(Host h, Panel p)
        {
            // LoadContent runs before h.Content is read, and all three Show methods keep this same
            // order.
            LoadContent(h);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            p.Controls.Add(tabs);
            // Every tab below reads from this one "concepts" node, so all six tabs share a single
            // source.
            var concepts = Json.D(Json.G(h.Content, "concepts"));

            var t1 = new TabPage("① 三个角色");
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            t1.Controls.Add(flow);
            var roles = Json.A(Json.G(concepts, "roleCards"));
            // When "roleCards" is missing the loop is skipped, but t1 is still added, which leaves
            // the first tab empty.
            if (roles != null) foreach (object ro in roles)
            {
                var r = Json.D(ro);
                // Each card is a fixed 1150×190 box whose labels sit at set y offsets. The
                // MaximumSize width on the longer labels makes them wrap within the box instead of
                // growing sideways.
                var gb = new GroupBox { Text = Json.S(r, "title") + "（" + Json.S(r, "en") + "）", Font = FB, Width = 1150, Height = 190, Margin = new Padding(0, 0, 0, 8) };
                var employerLab = Lab("受雇：" + Json.S(r, "employer"), F, Color.Black); employerLab.Location = new Point(12, 24);
                var missionLab = Lab("使命：" + Json.S(r, "mission"), F, DARK_TEAL); missionLab.Location = new Point(12, 48); missionLab.MaximumSize = new Size(1120, 0);
                var day = Json.A(Json.G(r, "day"));
                // Each "day" entry becomes a "· " bullet on its own line, and TrimEnd drops the
                // final newline, so ["A","B"] renders as "一天：· A\n· B".
                string dayStr = ""; if (day != null) foreach (object x in day) dayStr += "· " + Convert.ToString(x) + "\n";
                var dayLab = Lab("一天：" + dayStr.TrimEnd(), F, Color.Black); dayLab.Location = new Point(12, 74); dayLab.MaximumSize = new Size(1120, 0);
                var authorityLab = Lab("边界：" + Json.S(r, "authority"), FS, MUT); authorityLab.Location = new Point(12, 130); authorityLab.MaximumSize = new Size(1120, 0);
                gb.Controls.Add(employerLab); gb.Controls.Add(missionLab); gb.Controls.Add(dayLab); gb.Controls.Add(authorityLab);
                flow.Controls.Add(gb);
            }
            tabs.TabPages.Add(t1);

            // 第 2 页：CRA 与 CRC 表格对照
            var t2 = new TabPage("② 一张表看懂");
            var flow2 = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            t2.Controls.Add(flow2);

            var comp = Json.D(Json.G(concepts, "comparison"));
            var rows = Json.A(Json.G(comp, "rows"));
            // The comparison grid and its GroupBox appear only when "rows" exists, but the
            // handshake label below is added either way.
            if (rows != null)
            {
                var dgv = Dgv("维度", "CRA", "CRC");
                dgv.Width = 1150; dgv.Height = 320;
                foreach (object ro in rows)
                {
                    var o = Json.D(ro);
                    // Rows keep the order of "rows", and each one fills the three columns 维度, CRA
                    // and CRC.
                    AddRow(dgv, Json.S(o, "dim"), Json.S(o, "cra"), Json.S(o, "crc"));
                }
                var gb = new GroupBox { Text = "CRA 与 CRC 对比", Font = FB, Width = 1160, Height = 356 };
                dgv.Location = new Point(6, 24);
                gb.Controls.Add(dgv);
                flow2.Controls.Add(gb);
            }
            flow2.Controls.Add(Lab("配合：" + Json.S(comp, "handshake"), F, Color.Black));
            tabs.TabPages.Add(t2);

            var principles = Json.D(Json.G(concepts, "principles"));
            var items = Json.A(Json.G(principles, "items"));
            var t3 = new TabPage("③ GCP 十三条原则");
            var flow3 = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            t3.Controls.Add(flow3);
            if (items != null) foreach (object io in items)
            {
                var o = Json.D(io);
                // The heading joins the principle number from "n" with its text, so n 3 with text
                // "X" gives "3. X".
                var gb = new GroupBox { Text = Json.I(o, "n") + ". " + Json.S(o, "text"), Font = FB, Width = 1150, Height = 130, Margin = new Padding(0, 0, 0, 8) };
                var p1 = Lab("大白话：" + Json.S(o, "plain"), F, Color.Black); p1.Location = new Point(12, 24); p1.MaximumSize = new Size(1120, 0);
                var p2 = Lab("对 CRA 意味着：" + Json.S(o, "cra"), FS, DARK_TEAL); p2.Location = new Point(12, 62); p2.MaximumSize = new Size(1120, 0);
                var p3 = Lab("对 CRC 意味着：" + Json.S(o, "crc"), FS, Color.FromArgb(29, 78, 216)); p3.Location = new Point(12, 88); p3.MaximumSize = new Size(1120, 0);
                gb.Controls.Add(p1); gb.Controls.Add(p2); gb.Controls.Add(p3);
                flow3.Controls.Add(gb);
            }
            tabs.TabPages.Add(t3);

            // 第 4 页：ALCOA+ 表格
            var alcoa = Json.D(Json.G(concepts, "alcoa"));
            var letters = Json.A(Json.G(alcoa, "letters"));
            var tA = new TabPage("④ ALCOA+");
            var flowA = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            tA.Controls.Add(flowA);
            // This follows the pattern of tab ②: the grid appears only when "letters" exists,
            // while the golden-rule label is added regardless.
            if (letters != null)
            {
                var dgv2 = Dgv("字母", "要素", "大白话", "反例");
                dgv2.Width = 1150; dgv2.Height = 300;
                foreach (object ao in letters)
                {
                    var o = Json.D(ao);
                    AddRow(dgv2, Json.S(o, "letter"), Json.S(o, "term"), Json.S(o, "plain"), Json.S(o, "bad"));
                }
                var gb2 = new GroupBox { Text = "数据完整性八个字母", Font = FB, Width = 1160, Height = 336 };
                dgv2.Location = new Point(6, 24);
                gb2.Controls.Add(dgv2);
                flowA.Controls.Add(gb2);
            }
            flowA.Controls.Add(Lab("黄金规则：" + Json.S(alcoa, "goldenRule"), F, Color.FromArgb(22, 101, 52)));
            tabs.TabPages.Add(tA);

            // 第 5 页：受试者权益
            var sr = Json.D(Json.G(concepts, "subjectRights"));
            var srItems = Json.A(Json.G(sr, "items"));
            var tR = new TabPage("⑤ 受试者权益");
            var flowR = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            tR.Controls.Add(flowR);
            // Each rights item gets one box holding a single plain-text label; a missing "items"
            // leaves the tab empty.
            if (srItems != null) foreach (object so in srItems)
            {
                var o = Json.D(so);
                var gb = new GroupBox { Text = "🛡 " + Json.S(o, "title"), Font = FB, Width = 1150, Height = 70, Margin = new Padding(0, 0, 0, 8) };
                var l1 = Lab(Json.S(o, "plain"), F, Color.Black); l1.Location = new Point(12, 26); l1.MaximumSize = new Size(1120, 0);
                gb.Controls.Add(l1);
                flowR.Controls.Add(gb);
            }
            tabs.TabPages.Add(tR);

            // 第 6 页：免责声明
            tabs.TabPages.Add(InfoTab(concepts, "免责声明", "regDisclaimer"));
        }

        /// <summary>关于/免责：独立页签</summary>
        static TabPage InfoTab(IDictionary<string, object> concepts, string title, string key)
        {
            var t = new TabPage(title);
            // The title becomes the tab caption and key picks which concepts string is shown. The
            // scrolling flow panel keeps a label taller than the tab reachable.
            var scroll = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
            scroll.Controls.Add(Lab(Json.S(concepts, key), F, MUT));
            t.Controls.Add(scroll);
            return t;
        }

        /// <summary>时间线 + 逐阶段流程表 + 该阶段 CRA/CRC 职责</summary>
        public static void ShowLifecycle(Host h, Panel p)
        {
            LoadContent(h);
            // FixedPanel.Panel1 keeps the phase list at its width when the window resizes, so only
            // the detail side stretches.
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 240, SplitterWidth = 4 };
            p.Controls.Add(split);
            // The distance is applied a second time once the container sits in p and has taken its
            // docked size, so the 240-pixel width is set against that size.
            split.SplitterDistance = 240;
            var lc = Json.D(Json.G(h.Content, "lifecycle"));
            var phases = Json.A(Json.G(lc, "phases"));

            var lb = new ListBox { Dock = DockStyle.Fill, Font = F };
            if (phases != null) foreach (object po in phases)
            {
                var o = Json.D(po);
                // List entries are plain strings in phase order, so a list index points to the
                // same index in phases, which render relies on.
                lb.Items.Add(Json.I(o, "n") + ". " + Json.S(o, "title"));
            }
            split.Panel1.Controls.Add(lb);

            var detail = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 0, 0, 0) };
            split.Panel2.Controls.Add(detail);

            // render rebuilds the whole right pane for the phase at idx. ClearDisposing runs first
            // so that repeated selections do not stack old controls.
            Action<int> render = idx =>
            {
                ClearDisposing(detail);
                var o = Json.D(phases[idx]);
                detail.Controls.Add(Lab(Json.I(o, "n") + ". " + Json.S(o, "title") + "  ——  " + Json.S(o, "subtitle"), FH, Color.Black));
                detail.Controls.Add(Lab("时段：" + Json.S(o, "timeline") + "    （目标）" + Json.S(o, "goal"), F, DARK_TEAL));
                var dgv = Dgv("步骤", "负责", "做什么", "产出");
                // Grid height starts at 140 and grows by 22 pixels per flow step, capped at 260.
                // For example, 3 steps give 206, 6 steps give 272 which is cut to 260, and no
                // "flow" gives 140.
                dgv.Width = 850; dgv.Height = Math.Min(140 + (Json.A(Json.G(o, "flow")) != null ? Json.A(Json.G(o, "flow")).Count * 22 : 0), 260);
                var flow = Json.A(Json.G(o, "flow"));
                if (flow != null) foreach (object f in flow)
                {
                    var r = Json.D(f);
                    AddRow(dgv, Json.S(r, "step"), Json.S(r, "who"), Json.S(r, "what"), Json.S(r, "out"));
                }
                detail.Controls.Add(dgv);
                var craD = Json.A(Json.G(o, "craDuties"));
                // A missing duty list shows "无", but a present and empty list leaves an empty
                // string, so the label reads only "CRA：".
                string craS = "无"; if (craD != null) { craS = ""; foreach (object x in craD) craS += "· " + Convert.ToString(x) + "\n"; }
                var crcD = Json.A(Json.G(o, "crcDuties"));
                string crcS = "无"; if (crcD != null) { crcS = ""; foreach (object x in crcD) crcS += "· " + Convert.ToString(x) + "\n"; }
                var gb = new GroupBox { Text = "职责分工", Font = FB, Width = 880, Height = 130 };
                var craLab = Lab("CRA：" + craS.TrimEnd(), F, DARK_TEAL); craLab.Location = new Point(12, 26); craLab.MaximumSize = new Size(850, 0);
                var crcLab = Lab("CRC：" + crcS.TrimEnd(), F, Color.FromArgb(29, 78, 216)); crcLab.Location = new Point(12, 74); crcLab.MaximumSize = new Size(850, 0);
                gb.Controls.Add(craLab); gb.Controls.Add(crcLab);
                detail.Controls.Add(gb);
                var deli = Json.A(Json.G(o, "deliverables"));
                // Deliverables are joined as bracketed tags separated by two spaces, and Trim
                // removes the trailing gap, so ["A","B"] becomes "[A]  [B]". The refs below use
                // the same scheme.
                string delivS = ""; if (deli != null) foreach (object x in deli) delivS += "[" + Convert.ToString(x) + "]  ";
                detail.Controls.Add(Lab("本阶段产出：" + delivS.Trim(), F, Color.Black));
                var pit = Json.A(Json.G(o, "pitfalls"));
                string pitS = ""; if (pit != null) foreach (object x in pit) pitS += "⚠ " + Convert.ToString(x) + "\n";
                detail.Controls.Add(Lab("常见的坑：\n" + pitS.TrimEnd(), F, Color.FromArgb(150, 63, 3)));
                var refs = Json.A(Json.G(o, "refs"));
                string refS = ""; if (refs != null) foreach (object x in refs) refS += "[" + Convert.ToString(x) + "]  ";
                detail.Controls.Add(Lab("法规依据：" + refS.Trim(), FS, MUT));
            };
            // SelectedIndex is set to 0 before the handler is attached, so that assignment does
            // not render anything. The explicit render(0) then draws the first phase exactly once.
            // The >= 0 guard skips events where nothing is selected.
            if (phases != null && phases.Count > 0) { lb.SelectedIndex = 0; lb.SelectedIndexChanged += (s, e) => { if (lb.SelectedIndex >= 0) render(lb.SelectedIndex); }; render(0); }
            else detail.Controls.Add(Lab("暂无阶段数据", F, MUT));
        }

        /// <summary>
        /// Shows the task handbook for a single role, with search on the left and the selected
        /// task's full detail on the right.
        /// </summary>
        public static void ShowHandbook(Host h, Panel p, string roleKey)
        {
            LoadContent(h);
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 260, SplitterWidth = 4 };
            p.Controls.Add(split);
            split.SplitterDistance = 260;
            // A roleKey of "crc" reads the "crc-tasks" node; any other value, null included, reads
            // "cra-tasks".
            var tasks = Json.A(Json.G(Json.D(Json.G(h.Content, roleKey == "crc" ? "crc-tasks" : "cra-tasks")), "tasks"));
            var search = new TextBox { Dock = DockStyle.Top, Font = F, Width = 200 };
            var lb = new ListBox { Dock = DockStyle.Fill, Font = F, FormattingEnabled = true };
            // Format is raised only because FormattingEnabled is true; the handler reads "title"
            // from the stored task object.
            lb.Format += (s, e) => { e.Value = Json.S(Json.D(e.ListItem), "title"); };
            var left = new Panel { Dock = DockStyle.Fill };
            var sp = new Panel { Dock = DockStyle.Top, Height = 60 };
            sp.Controls.Add(new Label { Text = "搜索（回车过滤）", Font = FS, AutoSize = true });
            search.Location = new Point(4, 22);
            sp.Controls.Add(search);
            // lb is added before sp, and docking lays out later-added controls first. This lets
            // the Top-docked search panel take its 60 pixels while the Fill list takes the space
            // below it.
            left.Controls.Add(lb); left.Controls.Add(sp);
            split.Panel1.Controls.Add(left);

            var detail = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 0, 0, 0) };
            split.Panel2.Controls.Add(detail);

            // renderList refills the list with the tasks whose title, English name or why text
            // contain the query, ignoring case through invariant lowercasing. An empty or null
            // query keeps every task.
            Action<string> renderList = q =>
            {
                // The list is cleared before the null check, so a missing task array leaves an
                // empty list rather than stale entries.
                lb.Items.Clear(); if (tasks == null) return;
                q = (q ?? "").ToLowerInvariant();
                foreach (object o in tasks)
                {
                    var t = Json.D(o);
                    string hay = (Json.S(t, "title") + Json.S(t, "en") + Json.S(t, "why")).ToLowerInvariant();
                    // The raw task object is stored as the list item, so SelectedItem can be
                    // passed straight to renderDetail; the list's Format handler shows its title.
                    if (q.Length == 0 || hay.IndexOf(q) >= 0) lb.Items.Add(o);
                }
            };
            // renderDetail draws one task object taken directly from the list, and it is driven
            // only by selection changes.
            Action<object> renderDetail = o =>
            {
                ClearDisposing(detail);
                var t = Json.D(o);
                detail.Controls.Add(Lab(Json.S(t, "title") + "   " + Json.S(t, "en"), FH, Color.Black));
                detail.Controls.Add(Lab("阶段：" + Json.S(t, "stage"), FS, MUT));
                detail.Controls.Add(Lab("为什么做（理念）：" + Json.S(t, "why"), F, DARK_TEAL));
                detail.Controls.Add(Lab("何时做：" + Json.S(t, "when"), F, Color.Black));
                // 「怎么做」：每行一条编号步骤
                var how = Json.A(Json.G(t, "how"));
                // Steps are numbered from 1 using post-increment, so ["a","b"] gives "1. a\n2. b".
                string howS = ""; if (how != null) { int n = 1; foreach (object x in how) howS += (n++) + ". " + Convert.ToString(x) + "\n"; }
                detail.Controls.Add(Lab("怎么做：\n" + howS.TrimEnd(), F, Color.Black));
                var pts = Json.A(Json.G(t, "points"));
                string ptS = ""; if (pts != null) foreach (object x in pts) ptS += "⭐ " + Convert.ToString(x) + "\n";
                detail.Controls.Add(Lab("要点：\n" + ptS.TrimEnd(), F, DARK_TEAL));
                var mistakes = Json.A(Json.G(t, "mistakes"));
                string mistakeS = ""; if (mistakes != null) foreach (object x in mistakes) mistakeS += "⚠ " + Convert.ToString(x) + "\n";
                detail.Controls.Add(Lab("红线/常见错误：\n" + mistakeS.TrimEnd(), F, Color.FromArgb(150, 63, 3)));
                // 配套清单（id 串）→ 中文名
                var mt = Json.A(Json.G(t, "tools"));
                // The tool line is shown only when the task lists at least one tool.
                if (mt != null && mt.Count > 0)
                {
                    string nm = "";
                    // The checklist node is read again on every render, and each tool id is
                    // compared against all checklists.
                    var clRoot = Json.D(Json.G(h.Content, "checklists"));
                    var clArr = Json.A(Json.G(clRoot, "checklists"));
                    foreach (object m in mt)
                    {
                        string id = Convert.ToString(m);
                        string title = id;
                        // The loop has no break, so if two checklists share an id the later title
                        // wins. An id with no match keeps the raw id as its label. For example,
                        // tools ["a","b"] with only checklist "a" titled "X" give "[X]  [b]".
                        if (clArr != null) foreach (object cl in clArr)
                        {
                            var c = Json.D(cl);
                            if (Json.S(c, "id") == id) title = Json.S(c, "title");
                        }
                        nm += "[" + title + "]  ";
                    }
                    detail.Controls.Add(Lab("配套清单：" + nm.Trim(), FS, Color.FromArgb(29, 78, 216)));
                }
                // 法规依据：数组
                var rf = Json.A(Json.G(t, "refs"));
                string rfS = ""; if (rf != null) foreach (object x in rf) rfS += "[" + Convert.ToString(x) + "]  ";
                detail.Controls.Add(Lab("法规依据：" + rfS.Trim(), FS, MUT));
            };
            // The null guard skips selection changes that leave nothing selected, so the detail
            // pane is redrawn only for a real task.
            lb.SelectedIndexChanged += (s, e) => { if (lb.SelectedItem != null) renderDetail(lb.SelectedItem); };
            // Only Enter filters; typing alone changes nothing. After filtering, the first match
            // is selected, which fires the handler above and shows that task. If nothing matches,
            // the list is empty and the detail pane keeps showing the previous task.
            search.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { renderList(search.Text); if (lb.Items.Count > 0) lb.SelectedIndex = 0; } };

            // The start state is the full list with the first task selected, which is rendered
            // through the selection handler.
            renderList("");
            if (lb.Items.Count > 0) lb.SelectedIndex = 0;
        }
    }
}
