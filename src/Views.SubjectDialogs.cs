/*
 * Builds the subject-registration screens of a clinical-trial client: a funnel tab that charts and
 * tabulates enrolment statistics, modal dialogs that register subjects, change their status,
 * schedule visits and enter eCRF data, a file-export helper and the documents tab container. Each
 * dialog gathers its inputs into a dictionary body and sends it through h.Api inside Safe.Fetch,
 * which takes the request, a success callback and a failure callback. On success the dialog closes
 * and calls the caller's done action so the caller can refresh; on failure the message goes into a
 * red label and the dialog stays open. Status choices are shown as "Chinese English" pairs, and
 * only the English token after the space is sent to the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PriteTor
{
    /// <summary>
    /// 视图：临床试验受试者登记（入组漏斗 / 受试者登记 / 状态变更 / 访视 / eCRF 逻辑核查）与研究文档管理入口。
    /// </summary>
    public static partial class Views
    {
        // ===================== 临床试验 · 受试者登记 =====================
        private static TabPage FunnelTab(Host h)
        {
            // Builds the tab at once and fills it when /api/subjects answers, so the controls are
            // empty until then.
            var tab = new TabPage("入组漏斗与统计");
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var chart = new FunnelChart { Dock = DockStyle.Top, Height = 250 };
            var grid = Dgv(new[] { "阶段", "例数", "相对筛选占比" });
            grid.Dock = DockStyle.Top; grid.Height = 200;
            var monthly = Dgv(new[] { "月份", "入组/筛选例数" });
            monthly.Dock = DockStyle.Top; monthly.Height = 160;
            var statsLabel = Lab("", F, Color.Black).AsDockTop();
            // With DockStyle.Top the control added last is docked topmost, so the visible order is
            // statsLabel, chart, grid, then monthly, the reverse of these Add calls.
            panel.Controls.Add(monthly);
            panel.Controls.Add(grid);
            panel.Controls.Add(chart);
            panel.Controls.Add(statsLabel);
            tab.Controls.Add(panel);
            // A failed request only writes its message into statsLabel, leaving chart and grids
            // empty.
            Safe.Fetch(() => h.Api.Get("/api/subjects"), o =>
            {
                var d = Json.D(o);
                var stats = Json.D(Json.G(d, "stats"));
                // Without a stats object nothing is rendered and the label keeps its empty text.
                if (stats == null) return;
                var funnel = Json.A(Json.G(stats, "funnel"));
                long screened = Json.I(stats, "screened");
                var stageData = new List<KeyValuePair<string, long>>();
                if (funnel != null)
                    for (int i = 0; i < funnel.Count; i++)
                    {
                        var it = Json.D(funnel[i]);
                        stageData.Add(new KeyValuePair<string, long>(Json.S(it, "stage"), Json.I(it, "count")));
                    }
                // The chart draws from Data only when it repaints, so Invalidate is needed to show
                // the new stages.
                chart.Data = stageData;
                chart.Invalidate();
                foreach (var s in stageData)
                {
                    // Percent of the screened total to one decimal, e.g. count 45 of 120 screened
                    // gives 45*100/120 = 37.5, shown as "37.5%"; a zero screened total shows "—"
                    // instead of dividing by zero.
                    string pct = screened > 0 ? Math.Round(s.Value * 100.0 / screened, 1) + "%" : "—";
                    AddRow(grid, new[] { s.Key, s.Value.ToString(), pct });
                }
                var byMonth = Json.A(Json.G(stats, "byMonth"));
                if (byMonth != null)
                    foreach (var m in byMonth)
                    {
                        var x = Json.D(m);
                        AddRow(monthly, new[] { Json.S(x, "month"), Json.I(x, "count").ToString() });
                    }
                // Rates arrive as strings and get a "%" appended here; the counts are read one by
                // one from the same stats object.
                statsLabel.Text =
                    "合计受试者 " + screened + " 例　入组 " + Json.I(stats, "enrolled") +
                    " 例　随访中 " + Json.I(stats, "ongoing") + " 例　完成 " + Json.I(stats, "completed") +
                    " 例　退出 " + Json.I(stats, "withdrawn") + " 例　筛选失败 " + Json.I(stats, "screenFailed") +
                    " 例　筛选失败率 " + Json.S(stats, "screenFailureRate") + "%　知情同意率 " +
                    Json.S(stats, "consentRate") + "%";
            }, msg => { statsLabel.Text = "加载失败：" + msg; });
            return tab;
        }

        /// <summary>
        /// Asks for a target path and writes the text there as UTF-8; cancelling the dialog returns
        /// without writing anything.
        /// </summary>
        public static void SaveAnyFile(Host h, string title, string defaultName, string content, string filter)
        {
            var dlg = new SaveFileDialog { Title = title, FileName = defaultName, Filter = filter, AddExtension = true };
            if (dlg.ShowDialog(h.Win) != DialogResult.OK) return;
            try
            {
                // The true argument makes the encoding emit a byte-order mark at the start of the
                // file.
                File.WriteAllText(dlg.FileName, content, new UTF8Encoding(true));
                MessageBox.Show("已导出：" + dlg.FileName, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any write error, such as a locked file or denied path, is reported in a warning
                // box instead of being thrown to the caller.
                MessageBox.Show("导出失败：" + ex.Message, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------------------- 登记受试者 ----------------------
        private static void NewSubjectDialog(Host h, Action done)
        {
            // Fixed-size modal dialog; the subject is identified only by the number typed in, and
            // the label below tells the user not to enter names or ID numbers.
            var dlg = new Form { Text = "登记受试者（伪匿名）", Width = 520, Height = 420, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14), AutoScroll = true };
            var no = new TextBox { Width = 180, Font = F };
            var site = new TextBox { Width = 320, Font = F, Text = "演示中心 A" };
            var protocol = new TextBox { Width = 320, Font = F, Text = "DEMO-2026-001 v1.0" };
            var cohort = new TextBox { Width = 180, Font = F };
            // The consent date defaults to today in yyyy-MM-dd, the same format the label asks
            // for.
            var consent = new TextBox { Width = 180, Font = F, Text = DateTime.Now.ToString("yyyy-MM-dd") };
            var status = new ComboBox { Width = 180, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            status.Items.AddRange(new object[] { "筛选 screened", "已入组 enrolled", "随访中 ongoing" });
            // Index 0 is preselected, so SelectedItem is never null when the button is clicked.
            status.SelectedIndex = 0;
            var note = new TextBox { Width = 440, Font = F, Multiline = true, Height = 56 };
            var err = Lab("", FS, Color.Firebrick);
            flow.Controls.Add(Lab("受试者编号（3–6 位数字，如 1005）——不要填姓名或身份证号：", F, Color.Black));
            flow.Controls.Add(no);
            flow.Controls.Add(Lab("中心：", F, Color.Black)); flow.Controls.Add(site);
            flow.Controls.Add(Lab("方案编号：", F, Color.Black)); flow.Controls.Add(protocol);
            flow.Controls.Add(Lab("队列/组别（可选）：", F, Color.Black)); flow.Controls.Add(cohort);
            flow.Controls.Add(Lab("知情同意日期（YYYY-MM-DD）：", F, Color.Black)); flow.Controls.Add(consent);
            flow.Controls.Add(Lab("初始状态：", F, Color.Black)); flow.Controls.Add(status);
            flow.Controls.Add(Lab("备注：", F, Color.Black)); flow.Controls.Add(note);
            flow.Controls.Add(err);
            var ok = Btn("登记", null, true);
            ok.Click += delegate
            {
                // Every field is trimmed and sent even when empty; only the status is checked by
                // its list, so the other fields are left for the server to validate.
                var body = new Dictionary<string, object>
                {
                    { "subjectNo", no.Text.Trim() },
                    { "site", site.Text.Trim() },
                    { "protocol", protocol.Text.Trim() },
                    { "cohort", cohort.Text.Trim() },
                    { "consentDate", consent.Text.Trim() },
                    { "status", status.SelectedItem.ToString().Split(' ')[1] },
                    { "note", note.Text.Trim() }
                };
                // The dialog closes and done runs only after the server accepts the post; a
                // rejection leaves the form filled so the user can correct it.
                Safe.Fetch(() => h.Api.Post("/api/subjects", body), o => { dlg.Close(); done(); },
                    msg => { err.Text = msg; });
            };
            var row = new FlowLayoutPanel { Width = 460, Height = 40, WrapContents = false };
            row.Controls.Add(ok);
            row.Controls.Add(Btn("取消", delegate { dlg.Close(); }, false));
            flow.Controls.Add(row);
            dlg.Controls.Add(flow);
            dlg.ShowDialog(h.Win);
        }

        // ---------------------- 变更状态 ----------------------
        private static void ChangeStatusDialog(Host h, IDictionary<string, object> subject, Action done)
        {
            var dlg = new Form { Text = "变更受试者状态", Width = 460, Height = 260, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            var status = new ComboBox { Width = 200, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            status.Items.AddRange(new object[] { "筛选 screened", "已入组 enrolled", "随访中 ongoing", "已完成 completed", "已退出 withdrawn", "筛选失败 screen_failed" });
            // Rebuilds the combo text from the subject's current status and selects it; when the
            // composed text matches no item, IndexOf gives -1 and Math.Max falls back to the first
            // entry.
            status.SelectedIndex = Math.Max(0, status.Items.IndexOf(StatusCn(Json.S(subject, "status")) + " " + Json.S(subject, "status")));
            var reason = new TextBox { Width = 380, Font = F, Multiline = true, Height = 56 };
            var err = Lab("", FS, Color.Firebrick);
            flow.Controls.Add(Lab("新状态：", F, Color.Black));
            flow.Controls.Add(status);
            flow.Controls.Add(Lab("退出/筛选失败原因（退出或失败时必填，用于解释漏斗）：", F, Color.Black));
            flow.Controls.Add(reason);
            flow.Controls.Add(err);
            var ok = Btn("保存", null, true);
            ok.Click += delegate
            {
                string newStatus = status.SelectedItem.ToString().Split(' ')[1];
                // Withdrawn and screen-failed need a reason of at least three characters after
                // trimming, e.g. "无" (one character) is rejected and nothing is sent.
                if ((newStatus == "withdrawn" || newStatus == "screen_failed") && reason.Text.Trim().Length < 3)
                {
                    err.Text = "退出或筛选失败必须写明原因（至少 3 个字）";
                    return;
                }
                // The reason is sent with every status change, as an empty string when left blank.
                var body = new Dictionary<string, object>
                {
                    { "status", newStatus },
                    { "withdrawalReason", reason.Text.Trim() }
                };
                Safe.Fetch(() => h.Api.Put("/api/subjects/" + Json.S(subject, "id"), body), o =>
                {
                    // The status message uses the status returned by the server, not the one
                    // picked in the combo.
                    h.Status("状态已更新为 " + StatusCn(Json.S(Json.D(o), "status")));
                    dlg.Close(); done();
                }, msg => { err.Text = msg; });
            };
            var row = new FlowLayoutPanel { Width = 400, Height = 40, WrapContents = false };
            row.Controls.Add(ok);
            row.Controls.Add(Btn("取消", delegate { dlg.Close(); }, false));
            flow.Controls.Add(row);
            dlg.Controls.Add(flow);
            dlg.ShowDialog(h.Win);
        }

        // ---------------------- 登记访视 ----------------------
        private static void AddVisitDialog(Host h, string subjectId, Action done)
        {
            var dlg = new Form { Text = "登记访视", Width = 500, Height = 380, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14), AutoScroll = true };
            var name = new TextBox { Width = 220, Font = F, Text = "V2 第 2 次访视" };
            // The planned date defaults to fourteen days from today; the window is free text and
            // is sent unparsed.
            var date = new TextBox { Width = 160, Font = F, Text = DateTime.Now.AddDays(14).ToString("yyyy-MM-dd") };
            var win = new TextBox { Width = 160, Font = F, Text = "±3 天" };
            var form = new ComboBox { Width = 320, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            var err = Lab("", FS, Color.Firebrick);
            flow.Controls.Add(Lab("访视名称：", F, Color.Black)); flow.Controls.Add(name);
            flow.Controls.Add(Lab("计划日期（YYYY-MM-DD）：", F, Color.Black)); flow.Controls.Add(date);
            flow.Controls.Add(Lab("允许窗口：", F, Color.Black)); flow.Controls.Add(win);
            flow.Controls.Add(Lab("绑定 eCRF 表单：", F, Color.Black)); flow.Controls.Add(form);
            flow.Controls.Add(err);
            // formIds is filled in step with the combo items, so combo index i maps to formIds[i].
            var formIds = new List<string>();
            Safe.Fetch(() => h.Api.Get("/api/subjects/forms"), o =>
            {
                var fs = Json.A(Json.G(Json.D(o), "forms"));
                if (fs == null) return;
                foreach (var f in fs)
                {
                    var d = Json.D(f);
                    formIds.Add(Json.S(d, "id"));
                    form.Items.Add(Json.S(d, "title"));
                }
                // Selects the first form only when some arrived; otherwise SelectedIndex stays -1.
                if (form.Items.Count > 0) form.SelectedIndex = 0;
            }, msg => { err.Text = "表单加载失败：" + msg; });
            var ok = Btn("登记", null, true);
            ok.Click += delegate
            {
                var body = new Dictionary<string, object>
                {
                    { "name", name.Text.Trim() },
                    { "plannedDate", date.Text.Trim() },
                    { "window", win.Text.Trim() }
                };
                // The range check drops formId when no form is selected or the list failed to
                // load, so the visit is posted without a bound form.
                if (form.SelectedIndex >= 0 && form.SelectedIndex < formIds.Count)
                    body["formId"] = formIds[form.SelectedIndex];
                Safe.Fetch(() => h.Api.Post("/api/subjects/" + subjectId + "/visits", body), o =>
                {
                    dlg.Close(); done();
                }, msg => { err.Text = msg; });
            };
            var row = new FlowLayoutPanel { Width = 440, Height = 40, WrapContents = false };
            row.Controls.Add(ok);
            row.Controls.Add(Btn("取消", delegate { dlg.Close(); }, false));
            flow.Controls.Add(row);
            dlg.Controls.Add(flow);
            dlg.ShowDialog(h.Win);
        }

        // ---------------------- eCRF 录入 + 逻辑核查 ----------------------
        private static void EcrfDialog(Host h, string subjectId, IDictionary<string, object> visit, Action done)
        {
            // Reads the visit's id and bound form; the form's field list decides which inputs are
            // built.
            string visitId = Json.S(visit, "id");
            string formId = Json.S(visit, "formId");
            var dlg = new Form { Text = "eCRF 数据录入 · " + Json.S(visit, "name"), Width = 660, Height = 620, StartPosition = FormStartPosition.CenterParent, Font = F };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14), AutoScroll = true, AutoSize = false };
            var err = Lab("", FS, Color.Firebrick);
            var fields = new List<string>();
            var inputs = new Dictionary<string, Control>();
            // Values saved earlier for this visit, used to prefill the inputs.
            var data = Json.D(Json.G(visit, "data"));
            // The panel is attached before the form check so the early-exit message below is
            // visible.
            dlg.Controls.Add(flow);
            // A visit with no bound form cannot be edited here; the dialog shows a notice and a
            // close button and returns without any request.
            if (formId == "" || formId == null)
            {
                flow.Controls.Add(Lab("该访视未绑定 eCRF 表单。请重新登记访视并选择表单。", F, Color.Firebrick));
                flow.Controls.Add(Btn("关闭", delegate { dlg.Close(); }, false));
                dlg.ShowDialog(h.Win); return;
            }
            // The form definitions are requested only after the subject request succeeds, and each
            // stage's failure adds the error label to the panel.
            Safe.Fetch(() => h.Api.Get("/api/subjects/" + subjectId), o =>
            {
                Safe.Fetch(() => h.Api.Get("/api/subjects/forms"), fo =>
                {
                    var fs = Json.A(Json.G(Json.D(fo), "forms"));
                    IDictionary<string, object> form = null;
                    if (fs != null)
                        foreach (var f in fs)
                        {
                            var d = Json.D(f);
                            // The first definition whose id equals the visit's formId is used.
                            if (Json.S(d, "id") == formId) { form = d; break; }
                        }
                    if (form == null)
                    {
                        flow.Controls.Add(Lab("未找到表单定义 " + formId, F, Color.Firebrick));
                        return;
                    }
                    flow.Controls.Add(Lab(Json.S(form, "title"), FB, Color.Black));
                    flow.Controls.Add(Lab(Json.S(form, "intro"), FS, MUT));
                    var fieldDefs = Json.A(Json.G(form, "fields"));
                    foreach (var f in fieldDefs)
                    {
                        var d = Json.D(f);
                        string key = Json.S(d, "key");
                        // Required fields get " *" appended to their label; the flag only marks
                        // them, because the checks run on the server.
                        string label = Json.S(d, "label") + (Json.B(d, "required") ? " *" : "");
                        string hint = Json.S(d, "hint");
                        fields.Add(key);
                        flow.Controls.Add(Lab(label, F, Color.Black));
                        // Prefills from stored data by key, converting any stored value to text; a
                        // missing key gives an empty field.
                        string cur = data != null && data.ContainsKey(key) ? Convert.ToString(data[key]) : "";
                        string type = Json.S(d, "type");
                        Control input;
                        if (type == "select")
                        {
                            var combo = new ComboBox { Width = 220, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
                            var opt = Json.A(Json.G(d, "options"));
                            // A leading empty item lets a select field be left unanswered.
                            combo.Items.Add("");
                            if (opt != null) foreach (var item in opt) combo.Items.Add(Convert.ToString(item));
                            combo.SelectedItem = cur;
                            // A stored value that is not among the options selects nothing, so the
                            // combo falls back to the empty item.
                            if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
                            input = combo;
                        }
                        else
                        {
                            input = new TextBox { Width = 220, Font = F, Text = cur };
                        }
                        // Keeps the field type on the control so the save handler knows which
                        // values to parse as numbers.
                        input.Tag = type;
                        inputs[key] = input;
                        flow.Controls.Add(input);
                        if (hint != null && hint.Length > 0)
                            flow.Controls.Add(Lab("　· " + hint, FS, MUT));
                    }
                    flow.Controls.Add(err);
                    var save = Btn("保存（服务端执行逻辑核查）", null, true);
                    save.Click += delegate
                    {
                        var payload = new Dictionary<string, object>();
                        foreach (var key in fields)
                        {
                            var c = inputs[key];
                            string text = c is ComboBox
                                ? Convert.ToString(((ComboBox)c).SelectedItem)
                                : ((TextBox)c).Text.Trim();
                            // Empty answers are left out of the payload entirely rather than sent
                            // as empty strings.
                            if (text == null || text.Length == 0) continue;   // 未填写不上传
                            string type = Convert.ToString(c.Tag);
                            if (type == "number")
                            {
                                double num;
                                // Number fields are sent as doubles when they parse, e.g. "12.5"
                                // becomes 12.5, while "abc" stays text for the server to reject.
                                if (double.TryParse(text, out num)) payload[key] = num;
                                else payload[key] = text;                     // 非数字以文本上传，由服务端核查
                            }
                            else payload[key] = text;
                        }
                        // Marks the visit done together with its data; the server runs its logic
                        // checks on this request.
                        var body = new Dictionary<string, object>
                        {
                            { "data", payload },
                            { "status", "done" }
                        };
                        Safe.Fetch(() => h.Api.Put("/api/subjects/" + subjectId + "/visits/" + visitId, body), o2 =>
                        {
                            h.Status("eCRF 已保存并通过逻辑核查");
                            dlg.Close(); done();
                        }, msg => { err.Text = "✗ 逻辑核查未通过，数据未入库：" + Environment.NewLine + msg; });
                    };
                    var bottom = new FlowLayoutPanel { Width = 600, Height = 44, WrapContents = false };
                    bottom.Controls.Add(save);
                    bottom.Controls.Add(Btn("删除该访视", delegate
                    {
                        // Deleting asks for confirmation first; Cancel leaves the visit untouched.
                        if (MessageBox.Show("确定删除该访视吗？", "PriteTor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                        Safe.Fetch(() => h.Api.Delete("/api/subjects/" + subjectId + "/visits/" + visitId), o2 =>
                        {
                            dlg.Close(); done();
                        }, msg => { err.Text = msg; });
                    }, false));
                    bottom.Controls.Add(Btn("取消", delegate { dlg.Close(); }, false));
                    flow.Controls.Add(bottom);
                }, msg => { err.Text = "表单加载失败：" + msg; flow.Controls.Add(err); });
            }, msg => { err.Text = "加载失败：" + msg; flow.Controls.Add(err); });
            // The dialog opens at once while the requests are outstanding, and the fields appear
            // in it when the form definition arrives.
            dlg.ShowDialog(h.Win);
        }

        // ===================== 研究文档管理 =====================
        public static void ShowDocuments(Host h, Panel p)
        {
            // Fills the given panel with a tab control holding the DocRegistryTab and DocGapsTab
            // pages, in that order.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            p.Controls.Add(tabs);
            tabs.TabPages.Add(DocRegistryTab(h));
            tabs.TabPages.Add(DocGapsTab(h));
        }
    }
}
