/*
 * Builds the WinForms pages for user administration, the security audit log, and subject
 * management (registry, visit calendar and funnel tabs). Each page lays out grids and buttons,
 * then loads data through Safe.Fetch, which is given a request delegate against h.Api, a success
 * callback that refills the grid, and a failure callback that reports the message. Reload actions
 * are kept as local delegates and handed to dialogs such as NewUserDialog, AddVisitDialog and
 * EcrfDialog, which call them after a successful save so the lists show the change. In the
 * registry, the clicked subject number is shared state between the grid click handler, the detail
 * loader and the dialogs' callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PriteTor {
    public static partial class Views {

        // ════════ 系统管理员：用户 + 安全日志 ════════
        static TabPage AdminUsersTab(Host h) {
            // Users page: a top-down scrolling flow holds the user grid and, below it, the action
            // button bar.
            var page = new TabPage("用户管理");
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            page.Controls.Add(flow);
            // Cells keep the raw server values; column 0 holds the username and column 3 the raw
            // status string, which the action buttons read back from the selected row.
            var grid = Dgv("用户名", "姓名", "角色", "状态", "上次登录", "演示");
            grid.Width = 1000; grid.Height = 300; flow.Controls.Add(grid);
            // refresh clears and refills the grid from /api/users; when the reply has no users
            // array the grid is left empty. It is passed to NewUserDialog so a created user
            // appears without a manual reload.
            Action refresh = delegate() {
                Safe.Fetch(delegate { return h.Api.Get("/api/users"); }, delegate(object o) {
                    grid.Rows.Clear();
                    var arr = Json.A(Json.G(Json.D(o), "users")); if (arr == null) return;
                    foreach (var u in arr) { var d = Json.D(u);
                        // The last column shows 演示 only for users flagged isDemo and stays blank
                        // otherwise.
                        AddRow(grid, Json.S(d, "username"), Json.S(d, "fullName"), Json.S(d, "role"), Json.S(d, "status"), Json.S(d, "lastLoginAt"), Json.B(d, "isDemo") ? "演示" : ""); }
                }, delegate(string msg) { h.Status("用户加载失败：" + msg); });
            };
            // Loads the list once as the page is built.
            refresh();
            var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Width = 1000 };
            bar.Controls.Add(Btn("＋ 新建用户", delegate { NewUserDialog(h, refresh); }, true));
            bar.Controls.Add(Btn("重置口令（所选）", delegate {
                // Only the first selected row is used; with nothing selected the user is told to
                // pick a row and no request is sent.
                if (grid.SelectedRows.Count == 0) { MessageBox.Show("请先选择一行。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                string uname = Convert.ToString(grid.SelectedRows[0].Cells[0].Value);
                // Posts an empty body; the grid is not refreshed afterwards, and the temporary
                // password from the reply is shown once in a message box.
                Safe.Fetch(delegate { return h.Api.Post("/api/users/" + uname + "/reset-password", new Dictionary<string, object>()); }, delegate(object o) {
                    var d = Json.D(o);
                    MessageBox.Show("为 " + uname + " 签发的临时口令（仅显示一次，首次登录须修改）：\n\n" + Json.S(d, "tempPassword"), "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }, delegate(string msg) { MessageBox.Show(msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            }));
            bar.Controls.Add(Btn("禁用/启用（所选）", delegate {
                if (grid.SelectedRows.Count == 0) return;
                string uname = Convert.ToString(grid.SelectedRows[0].Cells[0].Value);
                string cur = Convert.ToString(grid.SelectedRows[0].Cells[3].Value);
                // Toggles between two states: a row whose status reads "active" is sent
                // "disabled", and any other value, such as "disabled", is sent "active". With no
                // row selected the button does nothing; on success the grid is refreshed so the
                // status column shows the new value.
                string next = cur == "active" ? "disabled" : "active";
                Safe.Fetch(delegate { return h.Api.Put("/api/users/" + uname + "/status", new Dictionary<string, object> { { "status", next } }); }, delegate(object o) { refresh(); }, delegate(string msg) { MessageBox.Show(msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            }));
            bar.Controls.Add(Btn("删除（非所选本人）", delegate {
                if (grid.SelectedRows.Count == 0) return;
                string uname = Convert.ToString(grid.SelectedRows[0].Cells[0].Value);
                // The delete is sent only after the user confirms with OK; Cancel or closing the
                // box leaves the account untouched.
                if (MessageBox.Show("确定删除账号 " + uname + " 吗？", "PriteTor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                Safe.Fetch(delegate { return h.Api.Delete("/api/users/" + uname); }, delegate(object o) { refresh(); }, delegate(string msg) { MessageBox.Show(msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            }));
            flow.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Modal form that collects username, full name, role, department and an optional initial
        /// password, posts them to /api/users, and on success closes, runs after, and shows any
        /// temporary password returned.
        /// </summary>
        static void NewUserDialog(Host h, Action after) {
            var d = new Form { Text = "新建用户", Width = 480, Height = 300, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = F };
            var unameT = new TextBox { Location = new Point(140, 16), Width = 280 };
            var fullT = new TextBox { Location = new Point(140, 48), Width = 280 };
            var roleC = new ComboBox { Location = new Point(140, 80), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            // Roles come only from this fixed list; the DropDownList style blocks free text and
            // index 0 preselects "cra", so a role is always sent.
            foreach (var r in new[] { "cra", "crc", "pi", "qa", "admin" }) roleC.Items.Add(r);
            roleC.SelectedIndex = 0;
            var deptT = new TextBox { Location = new Point(140, 112), Width = 280 };
            var pwT = new TextBox { Location = new Point(140, 144), Width = 280 };
            d.Controls.Add(At(Lab("用户名", FS, Color.Black), 16, 20));
            d.Controls.Add(At(Lab("姓名", FS, Color.Black), 16, 52));
            d.Controls.Add(At(Lab("角色", FS, Color.Black), 16, 84));
            d.Controls.Add(At(Lab("部门", FS, Color.Black), 16, 116));
            d.Controls.Add(At(Lab("初始口令（留空则签发临时口令）", FS, Color.Black), 16, 148));
            d.Controls.Add(unameT); d.Controls.Add(fullT); d.Controls.Add(roleC); d.Controls.Add(deptT); d.Controls.Add(pwT);
            // err shows the server's failure message in red under the inputs.
            var err = new Label { Location = new Point(16, 180), Width = 420, Font = FS, ForeColor = Color.FromArgb(185, 28, 28) };
            d.Controls.Add(err);
            var ok = new Button { Text = "创建", Location = new Point(240, 210), Width = 100, Font = FB, BackColor = BLUE, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = "取消", Location = new Point(350, 210), Width = 90 };
            d.Controls.Add(ok); d.Controls.Add(cancel);
            ok.Click += delegate {
                // The button is disabled while the request runs so a second click cannot post the
                // same user again; the failure callback re-enables it so the user can correct the
                // input and retry.
                ok.Enabled = false;
                Safe.Fetch(delegate {
                    // Text fields are trimmed before sending, except the password, which is sent
                    // exactly as typed; an empty password field is sent as an empty string.
                    return h.Api.Post("/api/users", new Dictionary<string, object> {
                        { "username", unameT.Text.Trim() }, { "fullName", fullT.Text.Trim() }, { "role", Convert.ToString(roleC.SelectedItem) }, { "department", deptT.Text.Trim() }, { "password", pwT.Text } });
                }, delegate(object o) {
                    // The dialog is closed before after runs and before the temporary password box
                    // appears, so the refreshed user list sits behind the message.
                    var doc = Json.D(o); string temp = Json.S(doc, "tempPassword"); d.Close();
                    if (after != null) after();
                    // The temporary password box appears only when the reply carries a non-empty
                    // one.
                    if (temp.Length > 0) MessageBox.Show("临时口令（仅显示一次，首次登录须修改）：\n\n" + temp, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }, delegate(string msg) { ok.Enabled = true; err.Text = msg; });
            };
            cancel.Click += delegate { d.Close(); };
            // ShowDialog blocks until the form closes, after which the form is disposed.
            d.ShowDialog(h.Win);
            d.Dispose();
        }

        /// <summary>
        /// Audit page: fetches the latest 100 entries, adds a line reporting whether the HMAC hash
        /// chain checked out, and lists the entries in reverse reply order.
        /// </summary>
        static TabPage AuditTab(Host h) {
            var page = new TabPage("安全日志");
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            page.Controls.Add(flow);
            // The header names the current role through RoleLabel.
            flow.Controls.Add(Lab("安全日志（只追加 · 最近 100 条 · " + RoleLabel(h, h.Role) + " 可见）", F, Color.Black));
            var grid = Dgv("时间", "事件", "用户", "说明");
            grid.Width = 1000; grid.Height = 420; flow.Controls.Add(grid);
            Safe.Fetch(delegate { return h.Api.Get("/api/audit?limit=100"); },
                delegate(object o) {
                    var d = Json.D(o);
                    var chain = Json.D(Json.G(d, "chain"));
                    // The chain counts as intact only if a chain object is present and its ok flag
                    // is true; a missing chain object shows the broken message.
                    bool ok = chain != null && Json.B(chain, "ok");
                    // This label is added after the grid, so in the top-down flow it appears below
                    // the entries: green with the count on success, red with the error text
                    // otherwise.
                    flow.Controls.Add(Lab("审计链（HMAC 哈希链）：" + (ok ? ("完整 ✓ 共 " + Json.I(chain, "count") + " 条（任何篡改会在此标红并给出断点）") : ("已破坏！" + Json.S(chain, "error"))), F, ok ? Color.FromArgb(22, 101, 52) : Color.FromArgb(185, 28, 28)));
                    var arr = Json.A(Json.G(d, "entries")); if (arr == null) return;
                    // Walks the entries from last to first, so with three entries rows come from
                    // indices 2, 1, 0 and the last entry in the reply becomes the top row.
                    for (int i = arr.Count - 1; i >= 0; i--) {
                        var e = Json.D(arr[i]);
                        // reason and note share the last column, joined by a single space.
                        AddRow(grid, Json.S(e, "at"), Json.S(e, "event"), Json.S(e, "username"), Json.S(e, "reason") + " " + Json.S(e, "note"));
                    }
                },
                delegate(string msg) { h.Status("日志加载失败：" + msg); });
            return page;
        }

        // ════════ 受试者管理 ════════
        public static void ShowSubjects(Host h, Panel p) {
            // 内嵌子标签（不返回 TabPage，避免形成多余的“孤儿”标签页顶出空白头区）
            var tabs = new TabControl { Dock = DockStyle.Fill };
            // Each call adds a new TabControl filling p with the registry, calendar and funnel
            // pages; RegistryTab also receives the TabControl.
            p.Controls.Add(tabs);
            tabs.TabPages.Add(RegistryTab(h, tabs));
            tabs.TabPages.Add(CalendarTab(h));
            tabs.TabPages.Add(FunnelTab(h));
        }

        /// <summary>
        /// Subject registry: a filter bar, a subject grid, and a detail pane for the clicked
        /// subject with its info card and visit table leading to eCRF entry.
        /// </summary>
        static TabPage RegistryTab(Host h, TabControl tabs) {
            var page = new TabPage("受试者登记册");

            // 顶部工具栏
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            var filter = new ComboBox { Width = 150, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            // Every entry after the first is a Chinese label, a space, and the status value sent
            // to the server; reload takes the part after the space.
            filter.Items.AddRange(new object[] { "全部状态", "筛选 screened", "已入组 enrolled", "随访中 ongoing", "已完成 completed", "已退出 withdrawn", "筛选失败 screen_failed" });
            filter.SelectedIndex = 0;
            var search = new TextBox { Width = 170, Font = F };

            var detail = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            var grid = Dgv("编号", "中心", "状态", "知情", "入组", "访视", "下次访视", "备注");
            grid.Dock = DockStyle.Top; grid.Height = 300;
            // currentSubject holds the subject number from column 0 of the last clicked row; null
            // means nothing is chosen yet.
            string currentSubject = null;
            // Both delegates start as null so each can refer to the other inside its body; reloads
            // counts list requests so stale replies can be recognised.
            Action reload = null; Action loadDetail = null; int reloads = 0;
            loadDetail = delegate() {
                // The old detail controls are removed first, so each load rebuilds the pane from
                // scratch.
                ClearDisposing(detail);
                if (currentSubject == null) { detail.Controls.Add(Lab("← 在上表中选择一位受试者以查看访视计划与 eCRF 数据。", FS, MUT)); return; }
                // Fetches the subject by its number; if the reply is empty nothing is added and
                // the pane stays cleared.
                Safe.Fetch(delegate { return h.Api.Get("/api/subjects/" + currentSubject); }, delegate(object o) {
                    var s = Json.D(o);
                    if (s == null) return;
                    // 基本信息卡
                    var info = new GroupBox { Text = "受试者 " + Json.S(s, "subjectNo") + " · " + Json.S(s, "site"), Font = FB, Width = 1160, Height = 108 };
                    // Empty consent, enrollment and cohort values display as "—"; the screening
                    // date is shown as is.
                    string line = "状态：" + StatusCn(Json.S(s, "status")) + "　筛选：" + Json.S(s, "screenDate") + "　知情同意：" + (Json.S(s, "consentDate") == "" ? "—" : Json.S(s, "consentDate")) + "　入组：" + (Json.S(s, "enrolledDate") == "" ? "—" : Json.S(s, "enrolledDate")) + "　队列：" + (Json.S(s, "cohort") == "" ? "—" : Json.S(s, "cohort"));
                    Label l1 = Lab(line, F, Color.Black);
                    l1.Location = new Point(12, 26);
                    l1.MaximumSize = new Size(1130, 0);
                    Label l2 = Lab("备注：" + (Json.S(s, "note") == "" ? "—" : Json.S(s, "note")), FS, MUT);
                    l2.Location = new Point(12, 52);
                    l2.MaximumSize = new Size(1130, 0);
                    var actBar = new FlowLayoutPanel { Location = new Point(10, 74), Width = 1130, Height = 30, WrapContents = false };
                    // The visit and status dialogs receive the subject's id field, not its number;
                    // after a save both the detail pane and the subject list are reloaded.
                    actBar.Controls.Add(Btn("＋ 登记访视", delegate { AddVisitDialog(h, Json.S(s, "id"), delegate { loadDetail(); reload(); }); }));
                    actBar.Controls.Add(Btn("变更状态", delegate { ChangeStatusDialog(h, s, delegate { loadDetail(); reload(); }); }));
                    info.Controls.Add(l1); info.Controls.Add(l2); info.Controls.Add(actBar);
                    detail.Controls.Add(info);

                    // 访视计划表
                    var vgrid = Dgv("访视", "计划日期", "实际日期", "窗口", "状态", "eCRF", "录入人");
                    vgrid.Width = 1160; vgrid.Height = 200;
                    // Rows map to visits by position (below), so the headers do not sort.
                    foreach (DataGridViewColumn c in vgrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
                    var varr = Json.A(Json.G(s, "visits"));
                    if (varr != null) foreach (var v in varr) {
                        var vd = Json.D(v);
                        // The eCRF column shows "—" when the visit has no formId or no saved eCRF
                        // data yet, and "已录入" once the data is saved.
                        AddRow(vgrid, Json.S(vd, "name"), Json.S(vd, "plannedDate"), Json.S(vd, "actualDate"), Json.S(vd, "window"), StatusCn(Json.S(vd, "status")), Json.S(vd, "formId") == "" || Json.D(Json.G(vd, "data")) == null ? "—" : "已录入", Json.S(vd, "by"));
                    }
                    detail.Controls.Add(vgrid);
                    detail.Controls.Add(Lab("双击行 → 录入/修改 eCRF 数据（服务端执行逻辑核查：必填、范围、跨字段矛盾）。", FS, MUT));
                    // 单元格双击 → eCRF
                    // Maps each vgrid row to its visit dictionary in the order the rows were added.
                    // That matches because both loops walk the same "visits" array in the same order
                    // and the grid does not sort.
                    var visitsByRow = new Dictionary<int, IDictionary<string, object>>();
                    int ii = 0;
                    if (varr != null) foreach (var v in varr) { visitsByRow[ii++] = Json.D(v); }
                    vgrid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) {
                        // A double-click on the header row has index -1 and is ignored.
                        if (e.RowIndex < 0) return;
                        IDictionary<string, object> vd;
                        // Rows without a matching visit entry are ignored.
                        if (!visitsByRow.TryGetValue(e.RowIndex, out vd)) return;
                        EcrfDialog(h, Json.S(s, "id"), vd, delegate { loadDetail(); reload(); });
                    };
                }, delegate(string msg) { detail.Controls.Add(Lab("加载失败：" + msg, F, Color.Firebrick)); });
            };
            // Clicking any cell of a data row selects that subject and rebuilds the detail pane;
            // header clicks (index -1) are skipped.
            grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e) {
                if (e.RowIndex < 0) return;
                currentSubject = Convert.ToString(grid.Rows[e.RowIndex].Cells[0].Value);
                loadDetail();
            };
            reload = delegate() {
                string status = null;
                // Example: "已入组 enrolled" splits to ["已入组", "enrolled"] and sends status=enrolled;
                // index 0, "全部状态", is skipped and sends an empty status.
                if (filter.SelectedIndex > 0) status = filter.SelectedItem.ToString().Split(' ')[1];
                // The search text is trimmed and URL-escaped; the status value is inserted as is.
                string qs = "/api/subjects?status=" + (status ?? "") + "&search=" + Uri.EscapeDataString(search.Text.Trim());
                // mine is this request's number. If two keystrokes start requests 3 and 4 and
                // reply 3 arrives after 4 started, mine is 3 but reloads is 4, so reply 3 is
                // dropped.
                int mine = ++reloads;
                Safe.Fetch(delegate { return h.Api.Get(qs); }, delegate(object o) {
                    // Only the reply to the newest request fills the grid.
                    if (mine != reloads) return;
                    var r = Json.D(o);
                    var arr = Json.A(Json.G(r, "subjects"));
                    grid.Rows.Clear();
                    if (arr == null) return;
                    foreach (var x in arr) {
                        var s = Json.D(x);
                        // A subject without nextVisit shows "—"; otherwise the visit name and its
                        // planned date.
                        var nx = Json.D(Json.G(s, "nextVisit"));
                        // The visits column reads done over total, e.g. 2/5.
                        AddRow(grid, Json.S(s, "subjectNo"), Json.S(s, "site"), StatusCn(Json.S(s, "status")), Json.S(s, "consentDate"), Json.S(s, "enrolledDate"), Json.I(s, "visitsDone") + "/" + Json.I(s, "visitCount"), nx == null ? "—" : Json.S(nx, "name") + " " + Json.S(nx, "plannedDate"), Json.S(s, "note"));
                    }
                    // No row stays highlighted after the refill; currentSubject and the detail
                    // pane are left as they were.
                    grid.ClearSelection();
                }, delegate(string msg) { h.Status("受试者加载失败：" + msg); });
            };
            var addBtn = Btn("＋ 登记受试者", delegate { NewSubjectDialog(h, delegate { reload(); }); }, true);
            var seedBtn = Btn("↻ 重新生成演示受试者", delegate {
                // After seeding, the status bar reports the added count and the list reloads.
                Safe.Fetch(delegate { return h.Api.Post("/api/subjects/seed-demo", new Dictionary<string, object>()); },
                    delegate(object o) { h.Status("已补充 " + Json.I(Json.D(o), "added") + " 位演示受试者"); reload(); },
                    delegate(string msg) { MessageBox.Show("失败：" + msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            });
            var refreshBtn = Btn("刷新", delegate { reload(); });
            filter.SelectedIndexChanged += delegate { reload(); };
            // Each keystroke starts a new fetch, so replies can come back out of order; a reply
            // to an older request is dropped.
            search.TextChanged += delegate { reload(); };
            bar.Controls.Add(addBtn);
            // The seed button is placed only for the admin role; other roles never see it.
            if (h.Role == "admin") bar.Controls.Add(seedBtn);
            bar.Controls.Add(filter); bar.Controls.Add(search); bar.Controls.Add(refreshBtn);

            var desens = Lab("伪匿名原则：只用「中心 + 受试者编号」标识，不采集姓名/身份证/联系方式。该编号与受试者身份识别码的对应表应保存在研究中心，不进数据库。", FS, MUT).AsDockTop();
            desens.Padding = new Padding(0, 6, 0, 6);

            // Docked controls lay out in reverse of the order they are added, so bar takes the top
            // edge first, then the note, then the grid, and detail, added first, fills what
            // remains.
            page.Controls.Add(detail); page.Controls.Add(grid); page.Controls.Add(desens); page.Controls.Add(bar);
            // Initial load: the subject list is fetched and, since no subject is chosen yet, the
            // detail pane shows the hint.
            reload(); loadDetail();
            return page;
        }

        /// <summary>
        /// Translates subject and visit status codes to Chinese labels; both "completed" and "done"
        /// map to 已完成, and an unknown code, e.g. "paused", comes back unchanged.
        /// </summary>
        static string StatusCn(string s) {
            switch (s) {
                case "screened": return "筛选"; case "enrolled": return "已入组"; case "ongoing": return "随访中";
                case "completed": return "已完成"; case "withdrawn": return "已退出"; case "screen_failed": return "筛选失败";
                case "planned": return "计划中"; case "done": return "已完成"; case "missed": return "已错过"; case "cancelled": return "已取消";
                default: return s;
            }
        }

        /// <summary>
        /// Calendar page listing upcoming visits for the chosen horizon, painting overdue ones red
        /// and summarising their count in the label above the grid.
        /// </summary>
        static TabPage CalendarTab(Host h) {
            var page = new TabPage("访视日历与提醒");
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            var days = new ComboBox { Width = 140, Font = F, DropDownStyle = ComboBoxStyle.DropDownList };
            days.Items.AddRange(new object[] { "未来 14 天", "未来 30 天", "未来 60 天", "未来 90 天" });
            // Index 1 preselects 30 days.
            days.SelectedIndex = 1;
            var grid = Dgv("计划日期", "剩余天数", "受试者", "中心", "访视", "类型", "状态");
            grid.Dock = DockStyle.Top; grid.Height = 420;
            var warning = Lab("", F, Color.Firebrick).AsDockTop();
            Action reload = null;
            reload = delegate() {
                // The index maps to days: 0→14, 1→30, 2→60, 3→90; anything else keeps 14.
                int d = 14; if (days.SelectedIndex == 1) d = 30; if (days.SelectedIndex == 2) d = 60; if (days.SelectedIndex == 3) d = 90;
                Safe.Fetch(delegate { return h.Api.Get("/api/subjects/upcoming?days=" + d); }, delegate(object o) {
                    var arr = Json.A(Json.G(Json.D(o), "visits"));
                    grid.Rows.Clear();
                    int overdue = 0;
                    // If the reply has no visits array, the grid stays cleared and the warning
                    // keeps its previous text.
                    if (arr == null) return;
                    foreach (var v in arr) {
                        var x = Json.D(v);
                        bool od = Json.B(x, "overdue"); if (od) overdue++;
                        long dd = Json.I(x, "days");
                        // Overdue rows show the day count without sign: a days value of -3 reads
                        // 逾期 3 天, while a non-overdue 5 reads 还有 5 天.
                        AddRow(grid, Json.S(x, "plannedDate"), od ? "逾期 " + Math.Abs(dd) + " 天" : "还有 " + dd + " 天", Json.S(x, "subjectNo"), Json.S(x, "site"), Json.S(x, "visit"), Json.S(x, "visitType"), od ? "⚠ 需要立即跟进（超窗=方案偏离风险）" : "计划中");
                        // Colors the row just added; the Count check guards the last-row index.
                        if (od && grid.Rows.Count > 0) grid.Rows[grid.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.Firebrick;
                    }
                    // The summary depends only on the overdue count from this reply.
                    warning.Text = overdue > 0 ? "⚠ 有 " + overdue + " 个访视已逾期：超窗未做将构成方案偏离，需尽快联系中心并留痕。" : "✓ 当前没有逾期访视。";
                }, delegate(string msg) { warning.Text = "加载失败：" + msg; });
            };
            days.SelectedIndexChanged += delegate { reload(); };
            var icsBtn = Btn("⬇ 导出日历（.ics，可导入 Outlook/Google 日历）", delegate {
                // The export always requests 90 days, whatever the dropdown shows, and saves the
                // raw reply text as visit-calendar.ics.
                Safe.Fetch(delegate { return h.Api.RawGet("/api/subjects/calendar.ics?days=90"); }, delegate(object o) {
                    string ics = Convert.ToString(o);
                    SaveAnyFile(h, "导出访视日历", "visit-calendar.ics", ics, "iCalendar (*.ics)|*.ics|所有文件 (*.*)|*.*");
                }, delegate(string msg) { MessageBox.Show("导出失败：" + msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            });
            bar.Controls.Add(days);
            bar.Controls.Add(Btn("刷新", delegate { reload(); }));
            bar.Controls.Add(icsBtn);
            // Same docking rule: from the top come bar, then warning, then grid.
            page.Controls.Add(grid); page.Controls.Add(warning); page.Controls.Add(bar);
            reload();
            return page;
        }
    }
}
