/*
 * Builds the WinForms screens for a clinical-trial document register and a required-document gap
 * scan, plus the dialogs they open, an SAE draft export, the SAE 24-hour deadline text, and the
 * shared fonts and colours. Each tab builds its controls and defines a reload closure that calls
 * h.Api through Safe.Fetch, handing it a success callback that fills a grid and a failure callback
 * that shows the message. In the register, clicking a row calls loadDetail, which fetches one
 * document and adds a button for each state the server lists as allowed next. Those buttons open
 * TransitionDialog, whose success callback refreshes both the detail and the list.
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
        /// <summary>
        /// Returns the register tab: a filter bar, a list grid, and a detail panel below the grid
        /// that is rebuilt for whichever row was last clicked.
        /// </summary>
        private static TabPage DocRegistryTab(Host h)
        {
            TabPage page = new TabPage("文档台账与生命周期");
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            ComboBox filter = new ComboBox { Width = 160, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            filter.Items.AddRange(new object[] { "全部状态", "草稿 draft", "待审 review", "已批准 approved", "已被替代 superseded", "已归档 archived" });
            filter.SelectedIndex = 0;
            ComboBox phaseSel = new ComboBox { Width = 150, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            phaseSel.Items.AddRange(new object[] { "全部阶段", "试验前 before", "试验中 during", "试验后 after" });
            phaseSel.SelectedIndex = 0;
            DataGridView grid = Dgv("编号", "名称", "类别", "阶段", "状态", "版本", "责任人", "复核到期");
            grid.Dock = DockStyle.Top; grid.Height = 330;
            FlowLayoutPanel detail = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            Action reload = null;
            // Split from its assignment so the delegate can call itself again after a transition
            // to re-show the same document.
            Action<string> loadDetail = null;
            loadDetail = delegate(string id)
            {
                ClearDisposing(detail);
                if (id == null || id.Length == 0) { detail.Controls.Add(Lab("← 选择一条文档查看版本链与可用的状态流转。", FS, MUT)); return; }
                Safe.Fetch(delegate { return h.Api.Get("/api/documents/" + id); }, delegate(object o)
                {
                    IDictionary<string, object> d = Json.D(o);
                    // Title combines the id and name, for example "DOC-1 · Protocol". The fixed
                    // widths here and below are sized for the wide detail panel.
                    GroupBox card = new GroupBox { Text = Json.S(d, "id") + " · " + Json.S(d, "title"), Font = FB, Width = 1160, Height = 118 };
                    string top = "类别：" + Json.S(d, "category") + "　阶段：" + PhaseCn(Json.S(d, "phase")) +
                        "　状态：" + DocStateCn(Json.S(d, "status")) + "　版本：v" + Json.S(d, "version") +
                        "　责任人：" + Json.S(d, "owner") + "　生效：" + DocShow(Json.S(d, "effectiveDate"));
                    Label l1 = Lab(top, F, Color.Black); l1.Location = new Point(12, 26); l1.MaximumSize = new Size(1130, 0);
                    string rev = "存放位置：" + DocShow(Json.S(d, "location")) + "　复核到期：" + DocShow(Json.S(d, "reviewDueDate")) +
                        (Json.B(d, "overdue") ? "　⚠ 已过期" : "");
                    Label l2 = Lab(rev, FS, Json.B(d, "overdue") ? Color.Firebrick : MUT); l2.Location = new Point(12, 52); l2.MaximumSize = new Size(1130, 0);
                    card.Controls.Add(l1); card.Controls.Add(l2);
                    FlowLayoutPanel acts = new FlowLayoutPanel { Location = new Point(10, 78), Width = 1130, Height = 34, WrapContents = false };
                    // The buttons come only from the server's allowedNext list, so the client
                    // applies no transition rules of its own. A missing or empty list shows the
                    // terminal-state label instead.
                    ArrayList nexts = Json.A(Json.G(d, "allowedNext"));
                    if (nexts != null && nexts.Count > 0)
                    {
                        foreach (object nx in nexts)
                        {
                            // Each iteration has its own 'to', so every button's click handler
                            // captures its own target state rather than the last one in the list.
                            string to = Convert.ToString(nx);
                            // The third argument is true only for the approve transition, the same
                            // flag the "＋ 建档" button passes.
                            Button b = Btn("→ " + DocStateCn(to), delegate
                            {
                                // After a successful transition, done reloads this document and
                                // then the list, so the new status and the appended version entry
                                // both appear.
                                TransitionDialog(h, Json.S(d, "id"), to, delegate { loadDetail(Json.S(d, "id")); reload(); });
                            }, to == "approved");
                            acts.Controls.Add(b);
                        }
                    }
                    else acts.Controls.Add(Lab("（终态：无可用流转）", FS, MUT));
                    card.Controls.Add(acts);
                    detail.Controls.Add(card);
                    detail.Controls.Add(Lab("版本链（每次修订 / 流转都会追加一条，谁在何时因为什么改动都可追溯）：", F, Color.Black));
                    DataGridView vg = Dgv("版本", "时间", "操作", "由", "从 → 到", "说明"); vg.Width = 1160; vg.Height = 190;
                    ArrayList ver = Json.A(Json.G(d, "versions"));
                    // Each version row shows "from → to". An empty "from", such as on a first
                    // entry, shows a dash, and "to" is translated through DocStateCn.
                    if (ver != null) foreach (object v in ver) { IDictionary<string, object> vv = Json.D(v); AddRow(vg, "v" + Json.S(vv, "version"), Json.S(vv, "at"), Json.S(vv, "action"), Json.S(vv, "by"), DocShow(Json.S(vv, "from")) + " → " + DocStateCn(Json.S(vv, "to")), Json.S(vv, "comment")); }
                    detail.Controls.Add(vg);
                    detail.Controls.Add(Lab("提示：批准人不能是建档人（职责分离）；退回或替代必须写明理由。", FS, MUT));
                }, delegate(string msg) { detail.Controls.Add(Lab("加载失败：" + msg, F, Color.Firebrick)); });
            };
            // A header click gives RowIndex −1 and is ignored. Column 0 holds the document id that
            // loadDetail fetches.
            grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex < 0) return; loadDetail(Convert.ToString(grid.Rows[e.RowIndex].Cells[0].Value)); };
            reload = delegate
            {
                // Index 0 means no filter (null). Otherwise the second space-separated word of the
                // item is used, for example "已批准 approved" gives "approved", which is compared
                // with the raw status in the loop.
                string st = filter.SelectedIndex > 0 ? filter.SelectedItem.ToString().Split(' ')[1] : null;
                string ph = phaseSel.SelectedIndex > 0 ? phaseSel.SelectedItem.ToString().Split(' ')[1] : null;
                // Fetches all documents and applies both filters on the client side. Changing a
                // filter therefore always costs a full refetch.
                Safe.Fetch(delegate { return h.Api.Get("/api/documents"); }, delegate(object o)
                {
                    ArrayList docs = Json.A(Json.G(Json.D(o), "documents"));
                    // Rows are cleared before the null check, so a response without a documents
                    // list leaves the grid empty instead of stale.
                    grid.Rows.Clear(); if (docs == null) return;
                    foreach (object rw in docs)
                    {
                        IDictionary<string, object> d = Json.D(rw);
                        if (st != null && Json.S(d, "status") != st) continue;
                        if (ph != null && Json.S(d, "phase") != ph) continue;
                        int ri = grid.Rows.Add(Json.S(d, "id"), Json.S(d, "title"), Json.S(d, "category"), PhaseCn(Json.S(d, "phase")), DocStateCn(Json.S(d, "status")), "v" + Json.S(d, "version"), Json.S(d, "owner"), DocShow(Json.S(d, "reviewDueDate")));
                        if (Json.B(d, "overdue")) grid.Rows[ri].DefaultCellStyle.ForeColor = Color.Firebrick;
                    }
                    // Removes the default first-row selection, so no row looks selected while the
                    // detail panel may be showing another document.
                    grid.ClearSelection();
                }, delegate(string msg) { h.Status("文档加载失败：" + msg); });
            };
            filter.SelectedIndexChanged += delegate { reload(); };
            phaseSel.SelectedIndexChanged += delegate { reload(); };
            bar.Controls.Add(Btn("＋ 建档", delegate { NewDocDialog(h, delegate { reload(); }); }, true));
            bar.Controls.Add(filter); bar.Controls.Add(phaseSel);
            bar.Controls.Add(Btn("刷新", delegate { reload(); }, false));
            // The button that re-seeds demo documents is added only when h.Role is exactly
            // "admin".
            if (h.Role == "admin") bar.Controls.Add(Btn("↻ 重新生成演示文档", delegate
            {
                Safe.Fetch(delegate { return h.Api.Post("/api/documents/seed-demo", new Dictionary<string, object>()); }, delegate(object o)
                {
                    // Reports the server's "added" count, then reloads the list so the new rows
                    // appear.
                    h.Status("已补充 " + Json.I(Json.D(o), "added") + " 份演示文档");
                    reload();
                }, delegate(string msg) { MessageBox.Show("失败：" + msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            }, false));
            Label hint = Lab("ICH E6(R2) 8 节把必需文件分为试验前 / 中 / 后三阶段。文件不是「存着就行」：要有版本、有批准、有复核周期，且能被调阅。", FS, MUT).AsDockTop();
            hint.Padding = new Padding(0, 6, 0, 6);
            // WinForms docks the last-added control first, so bar sits at the very top, followed
            // by hint and then grid. The Fill-docked detail panel, added first, takes the
            // remaining space.
            page.Controls.Add(detail); page.Controls.Add(grid); page.Controls.Add(hint); page.Controls.Add(bar);
            // Loads the list and shows the empty-detail prompt once when the tab is built.
            reload(); loadDetail(null);
            return page;
        }

        /// <summary>
        /// Returns the gap-scan tab. Each row is one required document with its present and
        /// approved counts and a verdict derived from the server's status.
        /// </summary>
        private static TabPage DocGapsTab(Host h)
        {
            TabPage page = new TabPage("必需文件缺口扫描");
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            Label summary = Lab("", F, Color.Black).AsDockTop();
            DataGridView grid = Dgv("阶段", "类别", "必需文件", "现存", "已批准", "判定");
            grid.Dock = DockStyle.Top; grid.Height = 430;
            Action reload = null;
            reload = delegate
            {
                Safe.Fetch(delegate { return h.Api.Get("/api/documents/gaps"); }, delegate(object o)
                {
                    IDictionary<string, object> d = Json.D(o);
                    ArrayList rows = Json.A(Json.G(d, "rows"));
                    grid.Rows.Clear();
                    if (rows == null) return;
                    foreach (object rw in rows)
                    {
                        IDictionary<string, object> r = Json.D(rw);
                        string st = Json.S(r, "status");
                        // "missing" and "unapproved" get their own labels; any other status,
                        // including unknown ones, shows as ready.
                        string tag = st == "missing" ? "✗ 缺失" : (st == "unapproved" ? "⚠ 无已批准版本" : "✓ 就绪");
                        int ri = grid.Rows.Add(PhaseCn(Json.S(r, "phase")), Json.S(r, "category"), Json.S(r, "name"), Json.S(r, "present"), Json.S(r, "approved"), tag);
                        // Missing rows are red, and every other status except "ok" is orange.
                        if (st != "ok") grid.Rows[ri].DefaultCellStyle.ForeColor = st == "missing" ? Color.Firebrick : Color.DarkOrange;
                    }
                    // All counts and the readiness figure come from the server as they are; "%" is
                    // only appended to the text.
                    summary.Text = "必需文件 " + Json.I(d, "total") + " 项　就绪 " + Json.I(d, "ok") + "　缺失 " + Json.I(d, "missing") + "　无已批准版本 " + Json.I(d, "unapproved") + "　建档就绪度 " + Json.S(d, "readiness") + "%";
                }, delegate(string msg) { summary.Text = "加载失败：" + msg; });
            };
            bar.Controls.Add(Btn("刷新扫描", delegate { reload(); }, false));
            bar.Controls.Add(Btn("⬇ 导出缺口 CSV", delegate
            {
                // The export fetches again instead of reading the grid, so the CSV reflects the
                // server at export time. Its verdict column uses the same mapping without the
                // symbols.
                Safe.Fetch(delegate { return h.Api.Get("/api/documents/gaps"); }, delegate(object o)
                {
                    ArrayList rows = Json.A(Json.G(Json.D(o), "rows"));
                    List<string[]> data = new List<string[]>();
                    data.Add(new[] { "阶段", "类别", "必需文件", "现存", "已批准", "判定" });
                    if (rows != null) foreach (object rw in rows) { IDictionary<string, object> r = Json.D(rw); string st = Json.S(r, "status"); data.Add(new[] { PhaseCn(Json.S(r, "phase")), Json.S(r, "category"), Json.S(r, "name"), Json.S(r, "present"), Json.S(r, "approved"), st == "missing" ? "缺失" : (st == "unapproved" ? "无已批准版本" : "就绪") }); }
                    SaveTextFile(h, "导出缺口清单", "tmf-gaps.csv", ToCsvText(data));
                }, delegate(string msg) { MessageBox.Show("导出失败：" + msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            }, false));
            Label hint = Lab("缺口扫描回答稽查 / 检查前最常见的问题：「哪些必需文件还没有？」「哪些有文件但没批准？」——先补缺失，再补批准。", FS, MUT).AsDockTop();
            hint.Padding = new Padding(0, 6, 0, 6);
            // Same docking order as the register tab: bar on top, then hint, then summary, then
            // grid.
            page.Controls.Add(grid); page.Controls.Add(summary); page.Controls.Add(hint); page.Controls.Add(bar);
            reload();
            return page;
        }

        // ----- mapping & labels -----
        static string PhaseCn(string p) { if (p == "before") return "试验前"; if (p == "during") return "试验中"; if (p == "after") return "试验后"; return p; }
        /// <summary>
        /// An unknown status is returned as it is, and null becomes an empty string, so label
        /// concatenation never sees null.
        /// </summary>
        static string DocStateCn(string s)
        {
            switch (s) { case "draft": return "草稿"; case "review": return "待审"; case "approved": return "已批准"; case "superseded": return "已被替代"; case "archived": return "已归档"; default: return s ?? ""; }
        }
        /// <summary>
        /// Shows a dash for null or empty values, so blank dates and locations don't leave gaps in
        /// the text.
        /// </summary>
        static string DocShow(string s) { return (s == null || s.Length == 0) ? "—" : s; }

        // ----- dialogs -----
        private static void TransitionDialog(Host h, string docId, string to, Action done)
        {
            // Moving a document to superseded or back to draft needs a reason. The dialog is then
            // made taller and the label marks the field as required.
            bool needReason = to == "superseded" || to == "draft";
            Form d = new Form { Text = "文档流转 → " + DocStateCn(to), Width = 520, Height = needReason ? 310 : 240, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            p.Controls.Add(Lab("将文档 " + docId + " 流转为「" + DocStateCn(to) + "」。", F, Color.Black));
            if (to == "approved") p.Controls.Add(Lab("职责分离：批准人不能是建档人，系统会核对当前账号。", FS, MUT));
            TextBox comment = new TextBox { Width = 440, Font = F, Multiline = true, Height = 60 };
            Label err = Lab("", FS, Color.Firebrick);
            // The minimum length stated in the label is not checked here. A rejection from the
            // server shows in err and the dialog stays open for another try.
            p.Controls.Add(Lab(needReason ? "理由（必填，至少 3 个字）：" : "备注（可选）：", F, Color.Black)); p.Controls.Add(comment); p.Controls.Add(err);
            Button go = Btn("确认流转", null, true);
            go.Click += delegate
            {
                // The comment is trimmed, so a comment of only spaces is sent as an empty string.
                Dictionary<string, object> body = new Dictionary<string, object> { { "to", to }, { "comment", comment.Text.Trim() } };
                Safe.Fetch(delegate { return h.Api.Post("/api/documents/" + docId + "/transition", body); }, delegate(object o)
                {
                    // On success the dialog closes before done runs, so the caller's refresh
                    // happens with no modal still open.
                    h.Status("已流转为 " + DocStateCn(Json.S(Json.D(o), "status"))); d.Close(); done();
                }, delegate(string msg) { err.Text = msg; });
            };
            FlowLayoutPanel b = new FlowLayoutPanel { Width = 460, Height = 40, WrapContents = false };
            b.Controls.Add(go); b.Controls.Add(Btn("取消", delegate { d.Close(); }, false)); p.Controls.Add(b);
            d.Controls.Add(p); d.ShowDialog(h.Win);
            // ShowDialog blocks until the form closes, and a form shown modally is not disposed by
            // Close, hence the explicit Dispose.
            d.Dispose();
        }

        /// <summary>
        /// Defaults the owner to the current user, the review date to one year from today, and
        /// fills the category list from the "essential" array returned by /api/documents.
        /// </summary>
        private static void NewDocDialog(Host h, Action done)
        {
            Form d = new Form { Text = "文档建档", Width = 540, Height = 420, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14), AutoScroll = true };
            TextBox title = new TextBox { Width = 460, Font = F };
            ComboBox cat = new ComboBox { Width = 460, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            TextBox owner = new TextBox { Width = 240, Font = F, Text = h.UserName };
            TextBox due = new TextBox { Width = 170, Font = F, Text = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd") };
            TextBox loc = new TextBox { Width = 240, Font = F, Text = "ISF 第 1 册" };
            Label err = Lab("", FS, Color.Firebrick);
            // cats is filled in the same loop as cat.Items, so index i in both lists refers to the
            // same entry. The body sends cats[i], the bare category code, not the text shown in
            // the list.
            List<string> cats = new List<string>();
            p.Controls.Add(Lab("文档名称：", F, Color.Black)); p.Controls.Add(title);
            p.Controls.Add(Lab("文件类别（来自 ICH E6(R2) 必需文件清单）：", F, Color.Black)); p.Controls.Add(cat);
            p.Controls.Add(Lab("责任人：", F, Color.Black)); p.Controls.Add(owner);
            p.Controls.Add(Lab("复核到期日：", F, Color.Black)); p.Controls.Add(due);
            p.Controls.Add(Lab("存放位置：", F, Color.Black)); p.Controls.Add(loc);
            p.Controls.Add(err);
            Safe.Fetch(delegate { return h.Api.Get("/api/documents"); }, delegate(object o)
            {
                ArrayList ess = Json.A(Json.G(Json.D(o), "essential"));
                if (ess == null) return;
                foreach (object e in ess) { IDictionary<string, object> e2 = Json.D(e); cats.Add(Json.S(e2, "category")); cat.Items.Add(Json.S(e2, "category") + "　" + Json.S(e2, "name")); }
                if (cat.Items.Count > 0) cat.SelectedIndex = 0;
            }, delegate(string msg) { err.Text = "类别加载失败：" + msg; });
            Button go = Btn("建档", null, true);
            go.Click += delegate
            {
                // If the category load failed or returned nothing, SelectedIndex stays at −1, and
                // this stops the request from being sent.
                if (cat.SelectedIndex < 0) { err.Text = "请选择文件类别"; return; }
                Dictionary<string, object> body = new Dictionary<string, object> { { "title", title.Text.Trim() }, { "category", cats[cat.SelectedIndex] }, { "owner", owner.Text.Trim() }, { "reviewDueDate", due.Text.Trim() }, { "location", loc.Text.Trim() } };
                Safe.Fetch(delegate { return h.Api.Post("/api/documents", body); }, delegate(object o2)
                {
                    h.Status("已建档 " + Json.S(Json.D(o2), "id")); d.Close(); done();
                }, delegate(string msg) { err.Text = msg; });
            };
            FlowLayoutPanel b = new FlowLayoutPanel { Width = 480, Height = 40, WrapContents = false };
            b.Controls.Add(go); b.Controls.Add(Btn("取消", delegate { d.Close(); }, false)); p.Controls.Add(b);
            d.Controls.Add(p); d.ShowDialog(h.Win);
            d.Dispose();
        }

        /// <summary>
        /// Fetches the server-rendered text for the record's recordKey and offers to save it as
        /// "SAE-&lt;key&gt;.txt", with a text-file filter.
        /// </summary>
        public static void ExportSaeDraft(Host h, IDictionary<string, object> rec)
        {
            Safe.Fetch(delegate { return h.Api.RawGet("/api/export/sae/" + Json.S(rec, "recordKey") + ".txt"); }, delegate(object o)
            {
                SaveAnyFile(h, "导出 SAE 报送稿", "SAE-" + Json.S(rec, "recordKey") + ".txt", Convert.ToString(o), "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*");
            }, delegate(string msg) { MessageBox.Show("生成失败：" + msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
        }

        /// <summary>
        /// Uses the first awarenessAt found in any step's formData as the start of a 24-hour
        /// window. For example, awareness at 10:00 with the clock at 20:00 the same day gives a
        /// deadline of 10:00 the next day and 14 hours remaining.
        /// </summary>
        public static string SaeDeadlineText(IDictionary<string, object> rec, out bool overdue)
        {
            // overdue is reset at the start, so every early return reports not overdue.
            overdue = false;
            ArrayList steps = Json.A(Json.G(rec, "steps"));
            if (steps == null) return "";
            string awareness = null;
            foreach (object s in steps)
            {
                IDictionary<string, object> step = Json.D(s);
                IDictionary<string, object> fd = Json.D(Json.G(step, "formData"));
                // The awareness == null check keeps the first value found, so a later step with
                // another awarenessAt does not override it.
                if (fd != null && awareness == null && fd.ContainsKey("awarenessAt")) awareness = Convert.ToString(fd["awarenessAt"]);
            }
            // An awarenessAt that is present but empty counts as missing.
            if (awareness == null || awareness.Length == 0) return "24 小时计时：尚未填写「首次获知时间」（在分诊步骤填写后自动计算）";
            DateTime t0;
            // The time is parsed with the current culture's rules. An unparseable value is shown
            // back in the message rather than throwing.
            if (!DateTime.TryParse(awareness, out t0)) return "24 小时计时：首次获知时间无法解析（" + awareness + "）";
            DateTime deadline = t0.AddHours(24), now = DateTime.Now;
            overdue = now > deadline;
            // Elapsed time is measured from awareness, not from the deadline. If the clock is at
            // 12:30 the next day, the message shows 26.5 hours.
            if (overdue) return "⏰ 24 小时时限已超出：" + deadline.ToString("yyyy-MM-dd HH:mm") + " 应为截止（已过 " + Math.Round((now - t0).TotalHours, 1) + " 小时）——立即上报并说明延误原因";
            return "24 小时时限：截止 " + deadline.ToString("yyyy-MM-dd HH:mm") + "，剩余 " + Math.Round((deadline - now).TotalHours, 1) + " 小时";
        }

        /// <summary>
        /// Shared fonts used by every screen here: regular, bold, small, heading, and FM as a
        /// monospaced font.
        /// </summary>
        public static readonly Font F = new Font("Microsoft YaHei UI", 9.5f);
        public static readonly Font FB = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        public static readonly Font FS = new Font("Microsoft YaHei UI", 8.5f);
        public static readonly Font FH = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
        public static readonly Font FM = new Font("Cascadia Mono", 9f);
        /// <summary>
        /// Shared colours; MUT is the grey used for hints and secondary labels.
        /// </summary>
        static readonly Color BLUE = Color.FromArgb(13, 30, 60), MUT = Color.FromArgb(92, 107, 122), TEAL = Color.FromArgb(15, 118, 110);
        static readonly Color DARK_TEAL = Color.FromArgb(11, 79, 74);

        /// <summary>
        /// ToString returns only the label, so a list control shows the text while Version stays
        /// available on the selected item.
        /// </summary>
        class ListBoxItemProxy
        {
            public long Version;
            string Label;
            public ListBoxItemProxy(long v, string label) { Version = v; Label = label; }
            public override string ToString() { return Label; }
        }
    }
}
