/*
 * Builds the detail view for one workflow record inside a tab. It shows a card with the record
 * header, a progress table built from the workflow template whose code matches the record's
 * processCode, a newest-first history grid, an optional form for the current step, and a bar of
 * action buttons. Cancel and delete go to the record API through Safe.Fetch; on success the tab is
 * removed and is either reopened or replaced by navigation. Helper methods export the same record
 * data to CSV, print it as a text report, and show a dialog that lists stored version snapshots
 * and loads one when it is selected.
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
        // ---------- 记录详情（状态卡 + 动作区） ----------
        private static void RenderRecord(Host h, TabControl tabs, TabPage page, FlowLayoutPanel flow, IDictionary<string, object> rec)
        {
            // Content must be loaded before it is read. The template list sits under a "workflows"
            // key inside the content's "workflows" entry.
            LoadContent(h);
            var wfs = Json.A(Json.G(Json.D(Json.G(h.Content, "workflows")), "workflows"));
            IDictionary<string, object> def = null;
            if (wfs != null)
            {
                // The first template whose code equals the record's processCode is used. If none
                // matches, def stays null, which hides the progress table and step form and makes
                // terminal false.
                foreach (var o in wfs)
                {
                    var d = Json.D(o);
                    if (Json.S(d, "code") == Json.S(rec, "processCode")) { def = d; break; }
                }
            }
            var card = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 1000, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            flow.Controls.Add(card);

            // Zero-based index of the current step. With idx = 2, template rows 0 and 1 show as
            // done, row 2 as current, and later rows as pending.
            int idx = (int)Json.I(rec, "stepIndex");
            card.Controls.Add(Lab(Json.S(rec, "recordKey") + "  " + Json.S(rec, "processName") + (Json.B(rec, "demo") ? "（演示记录）" : ""),
                new Font("Microsoft YaHei UI", 14f, FontStyle.Bold), Color.Black));
            var author = Json.D(Json.G(rec, "author"));
            card.Controls.Add(Lab("状态：" + Json.S(rec, "status") + " · 提出：" + Json.S(author, "name") + "（" + Json.S(author, "role") + "） · 期限：" + Json.S(rec, "dueDate") + " · 标题：" + Json.S(rec, "title"), F, MUT));
            var data = Json.D(Json.G(rec, "data"));
            var record = Json.D(Json.G(data, "record"));
            if (record != null)
            {
                string summary = "";
                // Skips the title and summary keys and any null or empty value. For {title:"A",
                // site:"B1", note:""} the line becomes "site：B1" once trailing spaces are trimmed.
                foreach (var kv in record) { if (kv.Key == "title" || kv.Key == "summary" || kv.Value == null || Convert.ToString(kv.Value).Length == 0) continue; summary += kv.Key + "：" + Convert.ToString(kv.Value) + "  "; }
                if (summary.Length > 0) card.Controls.Add(Lab(summary.Trim(), FS, MUT));
            }

            // 进度表
            if (def != null)
            {
                var lv = new ListView { View = View.Details, Width = 1000, Height = 170, FullRowSelect = true, Font = F };
                lv.Columns.Add("步骤", 300); lv.Columns.Add("状态", 90); lv.Columns.Add("执行者", 120); lv.Columns.Add("签署", 180); lv.Columns.Add("→ 状态", 120);
                var tmplSteps = Json.A(Json.G(def, "steps"));
                var recSteps = Json.A(Json.G(rec, "steps"));
                // Rows follow the template's steps rather than the record's, so every defined step
                // is listed even before the record reaches it.
                for (int i = 0; i < tmplSteps.Count; i++)
                {
                    var s = Json.D(tmplSteps[i]);
                    // Each row's status comes only from its position relative to stepIndex, not
                    // from any status stored on the record step.
                    string sStatus = i < idx ? "✓ 完成" : (i == idx ? "▶ 当前" : "待执行");
                    string sActor = "";
                    string sSign = "";
                    // The record may hold fewer step entries than the template, or none. Rows beyond
                    // its steps keep an empty actor and signature instead of indexing past the end.
                    if (recSteps != null && i < recSteps.Count)
                    {
                        var r = Json.D(recSteps[i]);
                        sActor = Json.S(r, "completedByRole");
                        // A signature is shown only when signedBy is non-empty. It is paired with
                        // the template's signatureMeaning for that step.
                        if (Json.S(r, "signedBy").Length > 0) sSign = Json.S(r, "signedBy") + " · " + Json.S(s, "signatureMeaning");
                    }
                    // Signature-type steps that nobody has signed yet get a needs-signature marker
                    // instead of an empty cell.
                    if (sSign.Length == 0 && Json.S(s, "type") == "signature") sSign = "✍\uFE0F 需签名";
                    string indep = "";
                    if (Json.B(s, "independentOfAuthor")) indep = " 🔒独立";
                    // Row labels are one-based: template index 0 is shown as "1. name".
                    var item = new ListViewItem((i + 1) + ". " + Json.S(s, "name") + indep);
                    item.SubItems.Add(sStatus);
                    item.SubItems.Add(sActor);
                    item.SubItems.Add(sSign);
                    item.SubItems.Add(Json.S(s, "onComplete"));
                    lv.Items.Add(item);
                }
                card.Controls.Add(lv);
            }

            // 历史（最近在前）
            var history = Json.A(Json.G(rec, "history"));
            if (history != null && history.Count > 0)
            {
                var hg = Dgv(new[] { "时间", "动作", "角色", "用户", "步骤", "说明", "→" });
                hg.Width = 1000;
                // The grid grows by 22 pixels per entry from a base of 60 and is capped at 200.
                // Three entries give 126; six give 192; seven or more give 200.
                hg.Height = Math.Min(60 + history.Count * 22, 200);
                // Walks the history backwards, so the last stored entry appears at the top of the
                // grid.
                for (int i = history.Count - 1; i >= 0; i--)
                {
                    var e = Json.D(history[i]);
                    AddRow(hg, new[] { Json.S(e, "at"), Json.S(e, "action"), Json.S(e, "role"), Json.S(e, "actor"), Json.S(e, "stepCode"), Json.S(e, "comment"), Json.S(e, "to") });
                }
                card.Controls.Add(hg);
            }

            // A record is terminal when its status string is listed in the template's
            // terminalStates. Without a template it never counts as terminal.
            bool terminal = def != null && Contains(def, "terminalStates", Json.S(rec, "status"));

            // 当前步骤的字段录入
            if (def != null && !terminal && idx < Json.A(Json.G(def, "steps")).Count)
                RenderStepForm(h, tabs, page, flow, rec, def, card);

            // 动作按钮
            var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Width = 1000, Padding = new Padding(0, 8, 0, 0) };

            // Cancelling is offered only while the record is not in a terminal state.
            if (!terminal)
            {
                var cancelBtn = Btn("✖ 取消记录", (s, e) =>
                {
                    // The cancel dialog is built fresh on each click. It is shown modally and
                    // disposed once ShowDialog returns.
                    var inp = new TextBox { Multiline = true, Height = 60, Width = 400 };
                    var dlg = new Form { Text = "取消理由", Width = 480, Height = 180, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
                    dlg.Controls.Add(inp);
                    var ok = new Button { Text = "确认取消", Location = new Point(260, 90), Width = 90 };
                    var no = new Button { Text = "再想想", Location = new Point(360, 90), Width = 90 };
                    dlg.Controls.Add(ok); dlg.Controls.Add(no);
                    ok.Click += (s2, e2) =>
                    {
                        string r = inp.Text.Trim();
                        // The reason is trimmed and must be at least 5 characters long. A shorter
                        // reason shows a message and leaves the dialog open for editing.
                        if (r.Length < 5) { MessageBox.Show("取消必须说明理由（至少 5 个字）。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
                        // On success the dialog closes, this tab is removed, and a new tab is
                        // opened for the same record key, so the view is rebuilt from fresh data.
                        // On failure the message is shown and the dialog stays open.
                        Safe.Fetch(() => { return h.Api.Post("/api/records/" + Json.S(rec, "recordKey") + "/cancel", new Dictionary<string, object>{ { "reason", r } }); }, o2 => { dlg.Close(); tabs.TabPages.Remove(page); OpenRecordTab(h, tabs, Json.S(rec, "recordKey")); }, m => MessageBox.Show(m, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation));
                    };
                    no.Click += (s2, e2) => dlg.Close();
                    dlg.ShowDialog(h.Win);
                    dlg.Dispose();
                });
                bar.Controls.Add(cancelBtn);
            }

            // The delete button appears only for the admin role. A confirmed delete that succeeds
            // closes the tab and navigates to the workflow view.
            if (h.Role == "admin")
            {
                var del = Btn("🗑 删除（仅演示记录）", (s, e) =>
                {
                    if (MessageBox.Show("确定删除 " + Json.S(rec, "recordKey") + " 吗？（仅演示记录可删除，真实记录不可删除）", "PriteTor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                        Safe.Fetch(() => { return h.Api.Delete("/api/records/" + Json.S(rec, "recordKey")); }, o2 => { tabs.TabPages.Remove(page); h.Nav("workflow"); }, m => MessageBox.Show(m, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation));
                });
                bar.Controls.Add(del);
            }

            // Closing only removes the tab page. No request is sent.
            var closeBtn = Btn("关闭页签", (s, e) => tabs.TabPages.Remove(page));
            bar.Controls.Add(closeBtn);

            var verBtn = Btn("📚 版本历史", (s, e) => ShowVersions(h, rec));
            bar.Controls.Add(verBtn);
            var csvBtn = Btn("⬇ 导出 CSV", (s, e) => ExportRecordCsv(h, rec));
            bar.Controls.Add(csvBtn);
            var printBtn = Btn("🖨 打印报告", (s, e) => PrintRecordReport(h, rec));
            bar.Controls.Add(printBtn);
            // Records whose process code is SAE-TRACK get a draft export button and a deadline
            // line. The line is skipped when SaeDeadlineText returns an empty string.
            if (Json.S(rec, "processCode") == "SAE-TRACK")
            {
                bar.Controls.Add(Btn("📤 生成 SAE 报送稿", (s, e) => ExportSaeDraft(h, rec), true));
                string dl = SaeDeadlineText(rec, out bool overdue);
                if (dl.Length > 0)
                {
                    // The out flag picks the colour: firebrick when overdue, dark green otherwise.
                    // The label goes onto the card, above the button bar.
                    var deadlineLab = Lab(dl, F, overdue ? Color.Firebrick : Color.FromArgb(22, 101, 52));
                    deadlineLab.Padding = new Padding(0, 4, 0, 4);
                    card.Controls.Add(deadlineLab);
                }
            }

            // The bar is added last, so it sits below the step form and any deadline label.
            card.Controls.Add(bar);
        }

        // ---------- 记录资产：导出 CSV / 打印报告 / 版本历史 ----------
        private static void ExportRecordCsv(Host h, IDictionary<string, object> rec)
        {
            // Output order: a header and value row for the record, an empty separator row, a steps
            // section, another separator, then a history section. History stays in stored order
            // here, unlike the reversed on-screen grid.
            var rows = new List<string[]>();
            rows.Add(new[] { "编号", "流程", "标题", "状态", "版本" });
            rows.Add(new[] { Json.S(rec, "recordKey"), Json.S(rec, "processName"), Json.S(rec, "title"), Json.S(rec, "status"), Json.S(rec, "recordVersion") });
            // A zero-length row serves as a blank separator line between sections.
            rows.Add(new string[0]);
            rows.Add(new[] { "步骤", "状态", "执行者", "签署", "完成时间" });
            var steps = Json.A(Json.G(rec, "steps"));
            if (steps != null) foreach (var o in steps)
            {
                var s = Json.D(o);
                // These values come from the record's own steps, so the step columns show stored
                // codes rather than template names.
                rows.Add(new[] { Json.S(s, "code"), Json.S(s, "status"), Json.S(s, "completedByRole"), Json.S(s, "signedBy"), Json.S(s, "completedAt") });
            }
            rows.Add(new string[0]);
            rows.Add(new[] { "时间", "动作", "角色", "用户", "步骤", "说明", "→" });
            var history = Json.A(Json.G(rec, "history"));
            if (history != null) foreach (var o in history)
            {
                var e = Json.D(o);
                rows.Add(new[] { Json.S(e, "at"), Json.S(e, "action"), Json.S(e, "role"), Json.S(e, "actor"), Json.S(e, "stepCode"), Json.S(e, "comment"), Json.S(e, "to") });
            }
            // The record key doubles as the suggested file name, for example "R-7.csv" for key
            // "R-7".
            SaveTextFile(h, "导出记录", Json.S(rec, "recordKey") + ".csv", ToCsvText(rows));
        }

        private static void PrintRecordReport(Host h, IDictionary<string, object> rec)
        {
            var lines = new List<string>();
            var author = Json.D(Json.G(rec, "author"));
            lines.Add("标题：" + Json.S(rec, "title"));
            // Progress is printed as stepIndex over stepCount. A record at index 2 of 5 steps
            // prints "2/5".
            lines.Add("状态：" + Json.S(rec, "status") + "  进度：" + Json.I(rec, "stepIndex") + "/" + Json.I(rec, "stepCount") + "  期限：" + Json.S(rec, "dueDate"));
            lines.Add("提出：" + Json.S(author, "name") + "（" + Json.S(author, "role") + "）  版本：" + Json.S(rec, "recordVersion"));
            lines.Add("");
            lines.Add("【步骤】");
            var steps = Json.A(Json.G(rec, "steps"));
            if (steps != null) foreach (var o in steps)
            {
                var s = Json.D(o);
                lines.Add("- " + Json.S(s, "code") + " | " + Json.S(s, "status") + " | 执行：" + Json.S(s, "completedByRole") + " | 签署：" + Json.S(s, "signedBy"));
            }
            lines.Add("");
            lines.Add("【历史】");
            var history = Json.A(Json.G(rec, "history"));
            // History is printed in stored order. The stepCode and "to" fields shown in the grid
            // are left out.
            if (history != null) foreach (var o in history)
            {
                var e = Json.D(o);
                lines.Add(Json.S(e, "at") + "  " + Json.S(e, "action") + "  " + Json.S(e, "role") + "  " + Json.S(e, "actor") + "  " + Json.S(e, "comment"));
            }
            PrintReport(h, "PriteTor 记录报告 " + Json.S(rec, "recordKey"), lines);
        }

        private static void ShowVersions(Host h, IDictionary<string, object> rec)
        {
            string key = Json.S(rec, "recordKey");
            // Fixed-size modal dialog: a version list on top, a hint line below it, and a details
            // label filling the rest.
            var dlg = new Form { Text = "版本历史 " + key, Width = 720, Height = 460, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
            var list = new ListBox { Dock = DockStyle.Top, Height = 170, Font = F };
            var info = new Label { Dock = DockStyle.Fill, Font = F, AutoSize = false, Padding = new Padding(10), ForeColor = Color.FromArgb(40, 60, 80) };
            // Docking order matters: the Fill label is added first and the list last. WinForms
            // lays out the last-added docked control first, so the list takes the top edge, the
            // hint goes under it, and the label gets the remaining space.
            dlg.Controls.Add(info);
            dlg.Controls.Add(new Label { Text = "每次变更（创建/推进/取消）都会沉淀完整快照；点击版本可查看当时状态。", Dock = DockStyle.Top, Font = FS, ForeColor = MUT, AutoSize = false, Height = 24 });
            dlg.Controls.Add(list);
            Safe.Fetch(() => { return h.Api.Get("/api/records/" + key + "/versions"); }, o =>
            {
                var versions = Json.A(Json.G(Json.D(o), "versions"));
                // An empty or missing version list leaves the list box empty and shows an
                // explanation in the details label instead.
                if (versions == null || versions.Count == 0) { info.Text = "（该记录没有版本快照——通常是早期演示数据）"; return; }
                foreach (var o2 in versions)
                {
                    var v = Json.D(o2);
                    // The proxy keeps the numeric version next to the display text, so the
                    // selection handler can request that exact version.
                    list.Items.Add(new ListBoxItemProxy(Json.I(v, "version"), "v" + Json.S(v, "version") + "  " + Json.S(v, "at") + "  " + Json.S(v, "action") + " → " + Json.S(v, "status")));
                }
            }, m => info.Text = "加载失败：" + m);
            list.SelectedIndexChanged += (s, e) =>
            {
                var sel = list.SelectedItem as ListBoxItemProxy;
                if (sel == null) return;
                // Each selection change makes a separate request for that version's snapshot and
                // replaces the details text with the result or with a load-failure message.
                Safe.Fetch(() => { return h.Api.Get("/api/records/" + key + "/versions/" + sel.Version); }, o =>
                {
                    var ver = Json.D(o);
                    var snap = Json.D(Json.G(ver, "snapshot"));
                    // A version without a snapshot object shows a missing-snapshot note and
                    // nothing else.
                    if (snap == null) { info.Text = "（快照缺失）"; return; }
                    var persisted = Json.D(Json.G(snap, "persisted"));
                    string pstr = "";
                    // Persisted values are flattened into key=value pairs separated by two spaces,
                    // in dictionary order, then trimmed.
                    if (persisted != null) foreach (var kv in persisted) pstr += kv.Key + "=" + Convert.ToString(kv.Value) + "  ";
                    info.Text = "版本 v" + Json.S(ver, "version") + "  " + Json.S(ver, "action") + "  " + Json.S(ver, "at")
                        + "\n状态：" + Json.S(snap, "status") + "  步骤进度：" + Json.I(snap, "stepIndex") + "  历史条数：" + Json.I(snap, "historyCount")
                        + "\n标题：" + Json.S(snap, "title")
                        + "\n流转摘要：" + pstr.Trim()
                        + "\nsha256：" + Json.S(ver, "hash");
                }, m => info.Text = "加载失败：" + m);
            };
            dlg.ShowDialog(h.Win);
            dlg.Dispose();
        }

        /// <summary>
        /// Compares each array element by its string form, so a non-string value matches when its
        /// converted text equals the given value. A missing array returns false.
        /// </summary>
        private static bool Contains(IDictionary<string, object> def, string key, string value)
        {
            var arr = Json.A(Json.G(def, key));
            if (arr == null) return false;
            foreach (var o in arr) if (Convert.ToString(o) == value) return true;
            return false;
        }
    }
}
