/*
 * Builds four panel views over the shared host: checklists whose ticks and notes are saved per
 * account, a personal task board with an add-task dialog, and two read-only browsers for templates
 * and regulation cards. Three of the views pair a ListBox with a detail pane, plus a map from list
 * position to the JSON entry shown there. A selection change clears the pane and redraws it from
 * that entry. User changes go into h.State and are written by h.SaveState: at once for ticks and
 * tasks, and after a pause in typing for the checklist note.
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
        /// Shows every checklist with its done/total count on the left and the chosen checklist's
        /// items on the right. It preselects the entry whose id equals selectId, or the first entry
        /// when selectId is null, empty or unmatched.
        /// </summary>
        public static void ShowChecklists(Host h, Panel p, string selectId)
        {
            LoadContent(h);
            SplitContainer sc = new SplitContainer() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 300, SplitterWidth = 4 };
            p.Controls.Add(sc);
            // Assigned again after the container has joined p and taken its docked size.
            sc.SplitterDistance = 300;

            IDictionary<string, object> content = Json.D(Json.G(h.Content, "checklists"));
            ArrayList clist = Json.A(Json.G(content, "checklists"));
            IDictionary<string, object> state = Json.D(h.State);
            // Maps a checklist id to its saved entry, which holds the checked item ids and the
            // note.
            IDictionary<string, object> states = Json.D(Json.G(state, "checklists"));   // {id:{checked:[ids],note}}
            // A missing map starts empty and reaches h.State only with the first save below, so
            // opening the view alone writes nothing.
            if (states == null) states = new Dictionary<string, object>();

            ListBox lb = new ListBox() { Dock = DockStyle.Fill, Font = F };
            // Maps each ListBox position to its checklist entry; positions follow clist order
            // because each entry adds exactly one item.
            Dictionary<int, object> indexToCl = new Dictionary<int, object>();
            if (clist != null)
                foreach (object co in clist)
                {
                    IDictionary<string, object> cl = Json.D(co);
                    IDictionary<string, object> cs = Json.D(Json.G(states, Json.S(cl, "id")));
                    ArrayList cc = cs == null ? null : Json.A(Json.G(cs, "checked"));
                    // done counts the saved ids as they are stored: 5 saved ids on a checklist of
                    // 12 items shows as title（5/12）.
                    int done = cc == null ? 0 : cc.Count;
                    int total = Json.A(Json.G(cl, "items")) == null ? 0 : Json.A(Json.G(cl, "items")).Count;
                    indexToCl[lb.Items.Count] = co;
                    lb.Items.Add(Json.S(cl, "title") + "（" + done + "/" + total + "）");
                }
            sc.Panel1.Controls.Add(lb);

            FlowLayoutPanel detail = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 0, 0, 0) };
            sc.Panel2.Controls.Add(detail);

            // Declared null first so the delegate can refer to itself; the reset button redraws
            // through render.
            Action<object> render = null;
            render = delegate(object o)
            {
                ClearDisposing(detail);
                IDictionary<string, object> cl = Json.D(o);
                string id = Json.S(cl, "id");
                ArrayList items = Json.A(Json.G(cl, "items"));
                detail.Controls.Add(Lab(Json.S(cl, "title") + "（" + Json.S(cl, "stage") + "）", FH, Color.Black));
                detail.Controls.Add(Lab(Json.S(cl, "intro"), FS, MUT));
                // A checklist with 10 items gets 60 + 240 + 20 = 320 pixels; from 19 items on, the
                // box stays at 520.
                GroupBox gb = new GroupBox() { Text = "逐项核对（勾选自动保存到本账号）", Font = FB, Width = 780, Height = Math.Min(60 + items.Count * 24 + 20, 520) };
                CheckedListBox cb = new CheckedListBox() { Dock = DockStyle.Fill, Font = F, CheckOnClick = true, IntegralHeight = false };
                for (int i = 0; i < items.Count; i++)
                {
                    IDictionary<string, object> it = Json.D(items[i]);
                    cb.Items.Add((Json.B(it, "critical") ? "【关键】" : "") + Json.S(it, "text"), false);
                }
                IDictionary<string, object> cs = Json.D(Json.G(states, id));
                ArrayList cc = cs == null ? null : Json.A(Json.G(cs, "checked"));
                // When an entry exists, its stored list is used directly, so ticks change the list
                // already held in states. Otherwise a fresh list joins states at the first save.
                ArrayList checkedIds = cc == null ? new ArrayList() : cc;
                // These initial ticks are set before the ItemCheck handler is attached, so loading
                // a saved state triggers no save.
                for (int i = 0; i < items.Count; i++)
                {
                    IDictionary<string, object> it = Json.D(items[i]);
                    if (checkedIds.Contains(Json.S(it, "id"))) cb.SetItemChecked(i, true);
                }
                gb.Controls.Add(cb);
                detail.Controls.Add(gb);
                Label hint = new Label() { Font = FS, ForeColor = MUT, AutoSize = true, MaximumSize = new Size(770, 0) };
                detail.Controls.Add(hint);

                // Shows how-to and reason text for whichever item is highlighted, independent of
                // whether it is ticked.
                cb.SelectedIndexChanged += delegate
                {
                    if (cb.SelectedIndex >= 0)
                    {
                        IDictionary<string, object> it = Json.D(items[cb.SelectedIndex]);
                        hint.Text = "怎么做：" + Json.S(it, "hint") + "\n为什么：" + Json.S(it, "why");
                    }
                };
                // ItemCheck fires before the box changes, so the new state is read from
                // e.NewValue, not from cb. Each tick rewrites this checklist's entry and saves the
                // whole state at once.
                cb.ItemCheck += delegate(object s, ItemCheckEventArgs e)
                {
                    IDictionary<string, object> it = Json.D(items[e.Index]);
                    string iid = Json.S(it, "id");
                    if (e.NewValue == CheckState.Checked) { if (!checkedIds.Contains(iid)) checkedIds.Add(iid); }
                    else checkedIds.Remove(iid);
                    // The saved entry keeps the note saved earlier beside the ticks.
                    Dictionary<string, object> st = new Dictionary<string, object>() { { "checked", checkedIds }, { "note", Json.S(Json.D(Json.G(states, id)), "note") } };
                    states[id] = st;
                    h.State["checklists"] = states;
                    h.SaveState();
                    // Relabels the left entry in place. render only runs for the selected
                    // checklist, so lb.SelectedIndex is this checklist's position.
                    lb.Items[lb.SelectedIndex] = Json.S(cl, "title") + "（" + checkedIds.Count + "/" + items.Count + "）";
                };

                // The note starts from the saved entry. Its TextChanged handler is attached
                // further down, so this initial text starts no save.
                TextBox note = new TextBox() { Font = F, Width = 770, Multiline = true, Height = 60, Text = cs != null ? Json.S(cs, "note") : "" };
                detail.Controls.Add(Lab("备注（本次使用记录）：", FS, MUT));
                detail.Controls.Add(note);

                Button reset = Btn("重置本清单", delegate
                {
                    if (MessageBox.Show("确定清空本清单的全部勾选状态吗？", "PriteTor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        // The shared list is cleared as well as replaced, so closures still
                        // holding checkedIds see no ticks. render then rebuilds the pane from the
                        // new empty entry.
                        checkedIds.Clear();
                        // A reset drops the saved note along with the ticks.
                        states[id] = new Dictionary<string, object>() { { "checked", new ArrayList() }, { "note", "" } };
                        h.State["checklists"] = states;
                        h.SaveState();
                        if (render != null) render(cl);
                        lb.Items[lb.SelectedIndex] = Json.S(cl, "title") + "（0/" + items.Count + "）";
                    }
                }, false);
                detail.Controls.Add(reset);

                Button exp = Btn("⬇ 导出 CSV（含勾选/提示）", delegate
                {
                    // The header row comes first, then one row per item numbered from 1 in item
                    // order. The file is offered under the checklist id, so id c1 gives c1.csv.
                    List<string[]> rows = new List<string[]>();
                    rows.Add(new string[] { "序号", "条目", "关键", "勾选", "怎么做", "为什么" });
                    int ii = 1;
                    foreach (object o2 in items)
                    {
                        IDictionary<string, object> it = Json.D(o2);
                        rows.Add(new string[] { ii.ToString(), Json.S(it, "text"), Json.B(it, "critical") ? "是" : "", checkedIds.Contains(Json.S(it, "id")) ? "✓" : "", Json.S(it, "hint"), Json.S(it, "why") });
                        ii++;
                    }
                    SaveTextFile(h, "导出核对表", id + ".csv", ToCsvText(rows));
                }, false);
                detail.Controls.Add(exp);

                // Debounces note saving: each keystroke restarts the 800 ms wait, so typing with
                // short gaps saves once, 800 ms after the last key. This is the WinForms timer, so
                // Tick runs on the UI thread alongside the other handlers.
                Timer saveTimer = new Timer() { Interval = 800 };
                saveTimer.Tick += delegate
                {
                    // Stopping first makes each pause produce one save instead of one every 800
                    // ms.
                    saveTimer.Stop();
                    // Unlike the tick handler, this takes the note from the textbox and stores it
                    // with the current ticks.
                    Dictionary<string, object> st = new Dictionary<string, object>() { { "checked", checkedIds }, { "note", note.Text } };
                    states[id] = st;
                    h.State["checklists"] = states;
                    h.SaveState();
                };
                note.TextChanged += delegate
                {
                    saveTimer.Stop();
                    saveTimer.Start();
                };
            };

            lb.SelectedIndexChanged += delegate
            {
                if (lb.SelectedIndex >= 0 && indexToCl.ContainsKey(lb.SelectedIndex)) render(indexToCl[lb.SelectedIndex]);
            };
            // sel is a clist index. It can serve as a list position because the list has one item
            // per clist entry, in the same order.
            int sel = 0;
            if (selectId != null && selectId.Length > 0 && clist != null)
                for (int j = 0; j < clist.Count; j++)
                    if (Json.S(Json.D(clist[j]), "id") == selectId) { sel = j; break; }
            // Setting the index raises SelectedIndexChanged, which draws the first detail view; an
            // empty list has no index to set and leaves the detail empty.
            if (lb.Items.Count > 0) lb.SelectedIndex = sel;
        }

        // === 任务台 ===
        public static void ShowTasks(Host h, Panel p)
        {
            // Lists the account's tasks from h.State["tasks"] in a grid, with buttons to add,
            // toggle, delete and seed demo tasks. Every change saves the state and redraws the
            // grid.
            FlowLayoutPanel fl = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            p.Controls.Add(fl);
            fl.Controls.Add(Lab("任务台（本账号个人任务，保存在 data/users/" + h.UserName + "/state.json）", FH, Color.Black));
            DataGridView g = Dgv(new string[] { "任务", "角色", "类型", "中心", "截止", "状态", "备注" });
            g.Width = 1150; g.Height = 380;
            // The buttons below take the selected row's position as the task's position, so the
            // rows keep the stored order and the headers do not sort.
            foreach (DataGridViewColumn c in g.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            fl.Controls.Add(g);
            // Rebuilds every row from the stored list each time, so the grid mirrors h.State after
            // each change; a missing list shows an empty grid.
            Action render = delegate
            {
                g.Rows.Clear();
                ArrayList tasks = Json.A(Json.G(h.State, "tasks"));
                if (tasks == null) tasks = new ArrayList();
                for (int i = 0; i < tasks.Count; i++)
                {
                    IDictionary<string, object> t = Json.D(tasks[i]);
                    AddRow(g, new string[] { Json.S(t, "title"), Json.S(t, "role"), Json.S(t, "type"), Json.S(t, "site"), Json.S(t, "due"), Json.S(t, "status"), Json.S(t, "note") });
                }
            };
            render();
            FlowLayoutPanel bar = new FlowLayoutPanel() { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Width = 1150 };
            // The dialog appends the task itself and calls render only after a successful add.
            Button b1 = Btn("＋ 新增任务", delegate { TaskDialog(h, render); }, true);
            Button b2 = Btn("完成/恢复所选", delegate
            {
                if (g.SelectedRows.Count == 0) { MessageBox.Show("请先选择一行任务。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Grid row index is used as the list index. This holds because render adds rows in
                // list order, one per task, and the grid does not sort.
                int i = g.SelectedRows[0].Index;
                ArrayList tasks = Json.A(Json.G(h.State, "tasks"));
                IDictionary<string, object> t = Json.D(tasks[i]);
                if (Json.S(t, "status") == "done") t["status"] = "todo"; else t["status"] = "done";
                h.SaveState(); render();
            }, false);
            Button b3 = Btn("删除所选", delegate
            {
                if (g.SelectedRows.Count == 0) return;
                int i = g.SelectedRows[0].Index;
                ArrayList tasks = Json.A(Json.G(h.State, "tasks"));
                // Removes the task at the selected row's position, relying on the same row-to-list
                // match as the toggle button.
                tasks.RemoveAt(i);
                h.SaveState(); render();
            }, false);
            Button b4 = Btn("添加 3 条演示任务", delegate
            {
                ArrayList tasks = Json.A(Json.G(h.State, "tasks"));
                // As in the dialog, the list is created and stored on first use, so seeding also
                // creates the tasks key.
                if (tasks == null) { tasks = new ArrayList(); h.State["tasks"] = tasks; }
                string[] ts = new string[] { "准备 XX 中心常规监查（SDRP/质疑/既往随访信）", "本周 3 位受试者随访后的 eCRF 录入", "核对 ISF 缺项：简历更新、培训记录" };
                foreach (string t2 in ts)
                {
                    // Ids are t plus the first 10 hex digits of a new Guid, 11 characters in all.
                    // Both timestamps are written in UTC with a trailing Z.
                    Dictionary<string, object> tk = new Dictionary<string, object>() { { "id", "t" + Guid.NewGuid().ToString("N").Substring(0, 10) }, { "title", t2 },
                        { "role", h.Role }, { "type", "other" }, { "site", "XX 医院" }, { "due", "" }, { "note", "" }, { "status", "todo" },
                        { "createdAt", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }, { "updatedAt", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") } };
                    tasks.Add(tk);
                }
                h.SaveState(); render();
            }, false);
            bar.Controls.Add(b1); bar.Controls.Add(b2); bar.Controls.Add(b3); bar.Controls.Add(b4);
            fl.Controls.Add(bar);
        }

        /// <summary>
        /// Shows a modal form for one new task. A valid add appends the task to h.State["tasks"],
        /// saves, runs after and closes; cancel or closing the window changes nothing.
        /// </summary>
        static void TaskDialog(Host h, Action after)
        {
            Form f = new Form() { Text = "新增任务", Width = 460, Height = 340, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = F };
            TextBox t = new TextBox() { Location = new Point(110, 16), Width = 300 };
            ComboBox rl = new ComboBox() { Location = new Point(110, 48), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string x in new string[] { "cra", "crc", "pi", "qa", "self" }) rl.Items.Add(x);
            // Preselects the user's role when it is crc, pi or qa; any other role, including self,
            // falls back to cra.
            rl.SelectedItem = h.Role == "crc" ? "crc" : (h.Role == "pi" ? "pi" : (h.Role == "qa" ? "qa" : "cra"));
            ComboBox tt = new ComboBox() { Location = new Point(110, 80), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string x in new string[] { "visit", "file", "data", "sae", "drug", "meeting", "other" }) tt.Items.Add(x);
            tt.SelectedIndex = 0;
            TextBox st = new TextBox() { Location = new Point(110, 112), Width = 300 };
            TextBox due = new TextBox() { Location = new Point(110, 144), Width = 300 };
            TextBox nt = new TextBox() { Location = new Point(110, 176), Width = 300 };
            f.Controls.Add(new Label() { Text = "任务内容", Location = new Point(16, 20), AutoSize = true });
            f.Controls.Add(new Label() { Text = "角色", Location = new Point(16, 52), AutoSize = true });
            f.Controls.Add(new Label() { Text = "类型", Location = new Point(16, 84), AutoSize = true });
            f.Controls.Add(new Label() { Text = "中心", Location = new Point(16, 116), AutoSize = true });
            f.Controls.Add(new Label() { Text = "截止 yyyy-mm-dd", Location = new Point(16, 148), AutoSize = true });
            f.Controls.Add(new Label() { Text = "备注", Location = new Point(16, 180), AutoSize = true });
            f.Controls.Add(t); f.Controls.Add(rl); f.Controls.Add(tt); f.Controls.Add(st); f.Controls.Add(due); f.Controls.Add(nt);
            Button ok = new Button() { Text = "添加", Location = new Point(200, 224), Width = 100 };
            Button cancel = new Button() { Text = "取消", Location = new Point(310, 224), Width = 100 };
            f.Controls.Add(ok); f.Controls.Add(cancel);
            ok.Click += delegate
            {
                // Titles shorter than 2 characters after trimming are refused, and the dialog
                // stays open.
                if (t.Text.Trim().Length < 2) { MessageBox.Show("请填写任务内容。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                ArrayList tasks = Json.A(Json.G(h.State, "tasks"));
                // The list is created and stored in h.State on first use, so the first task also
                // creates the tasks key.
                if (tasks == null) { tasks = new ArrayList(); h.State["tasks"] = tasks; }
                Dictionary<string, object> tk = new Dictionary<string, object>() { { "id", "t" + Guid.NewGuid().ToString("N").Substring(0, 10) }, { "title", t.Text.Trim() },
                    { "role", Convert.ToString(rl.SelectedItem) }, { "type", Convert.ToString(tt.SelectedItem) }, { "site", st.Text.Trim() }, { "due", due.Text.Trim() }, { "note", nt.Text.Trim() }, { "status", "todo" },
                    { "createdAt", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }, { "updatedAt", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") } };
                tasks.Add(tk);
                h.SaveState();
                after();
                f.Close();
            };
            cancel.Click += delegate { f.Close(); };
            // ShowDialog blocks until f.Close runs, so f can be disposed right after.
            f.ShowDialog(h.Win);
            f.Dispose();
        }

        /// <summary>
        /// Shows template titles on the left and, for the chosen template, its purpose, usage and
        /// each section's body lines. A button copies all sections as plain text.
        /// </summary>
        public static void ShowTemplates(Host h, Panel p)
        {
            LoadContent(h);
            SplitContainer sc = new SplitContainer() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 250, SplitterWidth = 4 };
            p.Controls.Add(sc);
            sc.SplitterDistance = 250;
            IDictionary<string, object> content = Json.D(Json.G(h.Content, "templates"));
            ArrayList tlist = Json.A(Json.G(content, "templates"));
            ListBox lb = new ListBox() { Dock = DockStyle.Fill, Font = F };
            // Maps a ListBox position to its template entry, in tlist order.
            Dictionary<int, object> idx = new Dictionary<int, object>();
            if (tlist != null)
                foreach (object o in tlist)
                {
                    idx[lb.Items.Count] = o;
                    lb.Items.Add(Json.S(Json.D(o), "title"));
                }
            sc.Panel1.Controls.Add(lb);

            FlowLayoutPanel detail = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 0, 0, 0) };
            sc.Panel2.Controls.Add(detail);
            Action<object> render = delegate(object o)
            {
                ClearDisposing(detail);
                IDictionary<string, object> t = Json.D(o);
                detail.Controls.Add(Lab(Json.S(t, "title") + "  " + Json.S(t, "en"), FH, Color.Black));
                Button copy = Btn("📋 复制全部内容", delegate
                {
                    // Each section becomes its label in 【】 on one line, one line per body entry
                    // and a blank line. A section A with lines x and y gives 【A】\nx\ny\n\n.
                    string sb = "";
                    ArrayList sec = Json.A(Json.G(t, "sections"));
                    if (sec != null)
                    {
                        foreach (object so in sec)
                        {
                            IDictionary<string, object> s = Json.D(so);
                            ArrayList body = Json.A(Json.G(s, "body"));
                            sb += "【" + Json.S(s, "label") + "】\n";
                            if (body != null) foreach (object bo in body) sb += Convert.ToString(bo) + "\n";
                            sb += "\n";
                        }
                    }
                    // Clipboard.SetText throws on an empty string or when the clipboard cannot be
                    // opened, and either case ends in the warning. A template without sections
                    // therefore reports a failed copy.
                    try { Clipboard.SetText(sb); MessageBox.Show("已复制到剪贴板。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch { MessageBox.Show("复制失败，请手动选择文本。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }, false);
                detail.Controls.Add(copy);
                detail.Controls.Add(Lab("用途：" + Json.S(t, "purpose"), F, DARK_TEAL));
                detail.Controls.Add(Lab("用法：" + Json.S(t, "usage"), F, Color.Black));
                ArrayList sections = Json.A(Json.G(t, "sections"));
                if (sections != null)
                    foreach (object so in sections)
                    {
                        IDictionary<string, object> s = Json.D(so);
                        GroupBox gb = new GroupBox() { Text = Json.S(s, "label"), Font = FB, Width = 860, Height = 110, Margin = new Padding(0, 0, 0, 6) };
                        Label body = new Label() { Font = FM, AutoSize = true, MaximumSize = new Size(830, 0), Location = new Point(12, 24) };
                        ArrayList bl = Json.A(Json.G(s, "body"));
                        string sb = "";
                        if (bl != null) foreach (object bo in bl) sb += Convert.ToString(bo) + "\n";
                        body.Text = sb.TrimEnd();
                        gb.Controls.Add(body);
                        // The label is AutoSize, so its height is known once the text is set. A
                        // 60-pixel body gives a 100-pixel box, and bodies taller than 260 pixels
                        // are cut at 300.
                        gb.Height = Math.Min(40 + body.Height, 300);
                        detail.Controls.Add(gb);
                    }
            };
            lb.SelectedIndexChanged += delegate
            {
                if (lb.SelectedIndex >= 0 && idx.ContainsKey(lb.SelectedIndex)) render(idx[lb.SelectedIndex]);
            };
            // Selecting index 0 raises SelectedIndexChanged and draws the first template; an empty
            // list leaves the pane blank.
            if (tlist != null && tlist.Count > 0) lb.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows regulation cards with their scope, key-point table and note. When any card exists,
        /// it also adds a final list entry that opens a deadline table.
        /// </summary>
        public static void ShowRegs(Host h, Panel p)
        {
            LoadContent(h);
            SplitContainer sc = new SplitContainer() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 250, SplitterWidth = 4 };
            p.Controls.Add(sc);
            sc.SplitterDistance = 250;
            IDictionary<string, object> regs = Json.D(Json.G(h.Content, "regulations"));
            ArrayList cards = Json.A(Json.G(regs, "cards"));
            ListBox lb = new ListBox() { Dock = DockStyle.Fill, Font = F };
            Dictionary<int, object> idx = new Dictionary<int, object>();
            if (cards != null)
                foreach (object o in cards)
                {
                    idx[lb.Items.Count] = o;
                    lb.Items.Add(Json.S(Json.D(o), "title"));
                }
            sc.Panel1.Controls.Add(lb);

            FlowLayoutPanel detail = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 0, 0, 0) };
            sc.Panel2.Controls.Add(detail);
            Action<object> render = delegate(object o)
            {
                ClearDisposing(detail);
                IDictionary<string, object> c = Json.D(o);
                detail.Controls.Add(Lab(Json.S(c, "title"), FH, Color.Black));
                detail.Controls.Add(Lab("适用范围：" + Json.S(c, "scope"), FS, MUT));
                ArrayList kps = Json.A(Json.G(c, "keyPoints"));
                if (kps != null && kps.Count > 0)
                {
                    DataGridView dg = Dgv(new string[] { "条款", "要点" });
                    // Height grows 30 pixels per key point from 60 and stops at 320: 3 points give
                    // 150, and 9 points would give 330, so they are capped.
                    dg.Width = 860; dg.Height = Math.Min(60 + kps.Count * 30, 320);
                    foreach (object ko in kps)
                    {
                        IDictionary<string, object> km = Json.D(ko);
                        AddRow(dg, new string[] { Json.S(km, "ref"), Json.S(km, "point") });
                    }
                    detail.Controls.Add(dg);
                }
                string note = Json.S(c, "note");
                // The note line appears only for a non-empty note.
                if (note.Length > 0) detail.Controls.Add(Lab("注：" + note, FS, Color.FromArgb(150, 63, 3)));
            };
            lb.SelectedIndexChanged += delegate
            {
                if (lb.SelectedIndex >= 0 && idx.ContainsKey(lb.SelectedIndex)) render(idx[lb.SelectedIndex]);
            };
            if (cards != null && cards.Count > 0)
            {
                // Card 0 is selected before the extra entry and the second handler exist, so only
                // the first handler draws it.
                lb.SelectedIndex = 0;
                IDictionary<string, object> deadlines = Json.D(Json.G(regs, "deadlines"));
                ArrayList rows = Json.A(Json.G(deadlines, "rows"));
                Action showDeadlines = delegate
                {
                    ClearDisposing(detail);
                    detail.Controls.Add(Lab("常用时限速查表（以方案与现行法规为准）", FH, Color.Black));
                    detail.Controls.Add(Lab(Json.S(deadlines, "note"), FS, MUT));
                    DataGridView dg = Dgv(new string[] { "事项", "常见要求", "依据", "责任方" });
                    // Same sizing rule as the key-point grid with a 460 cap: 10 rows give 360.
                    dg.Width = 900; dg.Height = Math.Min(60 + rows.Count * 30, 460);
                    foreach (object ro in rows)
                    {
                        IDictionary<string, object> entry = Json.D(ro);
                        AddRow(dg, new string[] { Json.S(entry, "item"), Json.S(entry, "usual"), Json.S(entry, "basis"), Json.S(entry, "role") });
                    }
                    detail.Controls.Add(dg);
                    detail.Controls.Add(Lab(Json.S(regs, "disclaimer"), FS, MUT));
                };
                // Appended last, so its position is Items.Count - 1, which has no key in idx.
                lb.Items.Add("—— 常用时限速查表 ——");
                // Both handlers stay attached. For a card position each one calls render; for the
                // final entry only this one acts, showing the deadline table.
                lb.SelectedIndexChanged += delegate
                {
                    if (lb.SelectedIndex < 0) return;
                    if (lb.SelectedIndex == lb.Items.Count - 1) { showDeadlines(); return; }
                    if (idx.ContainsKey(lb.SelectedIndex)) render(idx[lb.SelectedIndex]);
                };
            }
        }
    }
}
