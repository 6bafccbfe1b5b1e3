/*
 * Builds four WinForms views: the current step of a workflow record, a scenario quiz, a case
 * library, and an account page. RenderStepForm shows the step at the record's stepIndex. It checks
 * a role gate and an independent-review gate before building any inputs, adds a signature panel
 * for signature steps, and posts the entered values to the record's step endpoint, then reopens
 * the record. ShowQuiz keeps its position and score in closure variables and rebuilds the panel
 * through a self-calling render delegate. It stores the best score per role bucket in h.State.
 * ShowCases and ShowSecurity build list-detail and tabbed pages from h.Content, h.Me and h.Meta.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PriteTor
{
    // 工作流 / 场景练习 / 案例库 / 账号中心
    public static partial class Views
    {
        // ---------- 工作流 ----------
        private static void RenderStepForm(Host h, TabControl tabs, TabPage page,
            FlowLayoutPanel flow, IDictionary<string, object> rec, IDictionary<string, object> def,
            FlowLayoutPanel wrap)
        {
            // The step shown is the entry of the definition's steps at the record's stepIndex,
            // cast to int; code and recKey are captured here for the submit handler below.
            var steps = Json.A(Json.G(def, "steps"));
            long idx = Json.I(rec, "stepIndex");
            var step = Json.D(steps[(int)idx]);
            string code = Json.S(step, "code");
            string recKey = Json.S(rec, "recordKey");

            // The title gains the signature marker only when the step type is exactly "signature",
            // the same test that later decides whether the signature panel and sign payload exist.
            var box = new GroupBox { Text = "▶ 当前步骤：" + Json.S(step, "name") + (Json.S(step, "type") == "signature" ? "（✍️ 双要素签名）" : ""),
                Font = FB, Width = 1000, Height = 60, Margin = new Padding(0, 8, 0, 0) };
            var guide = Lab("💡 " + Json.S(step, "guidance"), FS, DARK_TEAL);
            guide.Location = new Point(12, 24); guide.MaximumSize = new Size(960, 0);
            box.Controls.Add(guide);
            // The box height is derived from the guidance label's final height, so multi-line
            // guidance widens the box instead of being cut off.
            box.Height = 46 + guide.Height;
            wrap.Controls.Add(box);

            // 角色门
            var roles = Json.A(Json.G(step, "role"));
            // The gate passes when the step has no role list, when the list contains the current
            // role, or when it contains "*"; on failure only a message and a logout button are
            // added and the method returns before any form is built.
            if (roles != null && !roles.Contains(h.Role) && !roles.Contains("*"))
            {
                // Each role label is followed by " / ", and TrimEnd strips the trailing slash and
                // spaces, so ["crc","pi"] becomes "label1 / label2".
                string names = ""; foreach (var r in roles) names += RoleLabel(h, Convert.ToString(r)) + " / ";
                wrap.Controls.Add(Lab("⚠ 角色门未通过：本步骤要求由 " + names.TrimEnd('/', ' ') + " 执行。当前账号「" + h.UserName + "」的角色是 " + RoleLabel(h, h.Role) + "。角色由账号决定——请退出登录（窗口右下角）后用对应角色账号登录。",
                    F, Color.FromArgb(185, 28, 28)));
                wrap.Controls.Add(Btn("退出登录（切换身份）", (s, e) => { h.Win.Logout(); }, false));
                return;
            }
            var author = Json.D(Json.G(rec, "author"));
            // The independent-review gate compares the record author's userId with the logged-in
            // user name and blocks the author from completing a step flagged independentOfAuthor.
            if (Json.B(step, "independentOfAuthor") && Json.S(author, "userId") == h.UserName)
            {
                // The suggested role is QA when the step's role list contains "qa", and the
                // researcher role otherwise.
                wrap.Controls.Add(Lab("⚠ 独立复核门未通过：记录由你（" + Json.S(author, "name") + "）提出，本步骤要求独立复核（Annex 11 §12.1：提出人不能自己关闭/放行）。请退出后使用 " + (roles != null && roles.Contains("qa") ? "QA" : "研究者") + " 角色账号执行。",
                    F, Color.FromArgb(185, 28, 28)));
                wrap.Controls.Add(Btn("退出登录（切换身份）", (s, e) => { h.Win.Logout(); }, false));
                return;
            }

            // 表单
            var form = new GroupBox { Text = "本步骤表单（" + RoleLabel(h, h.Role) + " 执行）", Font = FB, Width = 1000, Height = 100 };
            // Maps each field key to its control; the submit handler reads values back by the same
            // key, so a duplicated key keeps only the later control's value.
            var inputs = new Dictionary<string, Control>();
            // y is the running vertical offset: each field adds 34, and a textarea adds 22 more
            // because it is 48 pixels tall.
            int y = 26;
            var formArr = Json.A(Json.G(step, "form"));
            if (formArr != null) foreach (object f in formArr)
            {
                var fd = Json.D(f);
                var lab = new Label { Text = Json.S(fd, "label") + (Json.B(fd, "required") ? " *" : ""), Location = new Point(12, y + 3), AutoSize = true, Font = FS };
                form.Controls.Add(lab);
                // A "select" field becomes a DropDownList combo box, so only listed options can be
                // chosen; "textarea" is multiline; any other or missing type becomes a single-line
                // text box.
                if (Json.S(fd, "type") == "select")
                {
                    var c = new ComboBox { Location = new Point(330, y), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, Font = F };
                    var opts = Json.A(Json.G(fd, "options"));
                    if (opts != null) foreach (object o in opts) c.Items.Add(Convert.ToString(o));
                    inputs[Json.S(fd, "key")] = c; form.Controls.Add(c);
                }
                else if (Json.S(fd, "type") == "textarea")
                {
                    var t = new TextBox { Location = new Point(330, y), Width = 620, Multiline = true, Height = 48, Font = F };
                    inputs[Json.S(fd, "key")] = t; form.Controls.Add(t); y += 22;
                }
                else
                {
                    var t = new TextBox { Location = new Point(330, y), Width = 620, Font = F };
                    inputs[Json.S(fd, "key")] = t; form.Controls.Add(t);
                }
                y += 34;
            }
            // Example: two single-line fields move y from 26 to 60 to 94, giving a height of 114;
            // with no fields y stays 26 and the minimum of 90 applies.
            form.Height = Math.Max(90, y + 20);
            wrap.Controls.Add(form);

            // 签名区
            GroupBox sigBox = null; TextBox sigUser = null, sigPw = null, sigNonce = null, sigReason = null; Label nonceShow = null;
            if (Json.S(step, "type") == "signature")
            {
                sigBox = new GroupBox { Text = "✍️ 电子签名（两个独立要素 · 21 CFR 11.200(a)(1)(i)）", Font = FB, Width = 1000, Height = 200 };
                sigBox.Controls.Add(Lab("要素 A：标识码+口令（重新输入，不复用会话）；要素 B：一次性验证码（120 秒、单次、按人）。", FS, MUT).At(12, 24));
                sigBox.Controls.Add(Lab("用户名（重新输入）：", FS, Color.Black).At(12, 52));
                sigBox.Controls.Add(new Label { Text = "口令：", Location = new Point(12, 82), AutoSize = true, Font = FS });
                // The user name is pre-filled but editable, and it is sent trimmed as part of the
                // signature, separate from the session identity.
                sigUser = new TextBox { Location = new Point(150, 48), Width = 200, Font = F, Text = h.UserName };
                sigPw = new TextBox { Location = new Point(150, 78), Width = 200, UseSystemPasswordChar = true, Font = F };
                // Requests a challenge with an empty body and shows the returned nonce and
                // lifetime in nonceShow; the user must type it into sigNonce themselves. nonceShow
                // is assigned further down, before any click can run this lambda.
                var getN = Btn("获取验证码", (s, e) =>
                {
                    Safe.Fetch(() => h.Api.Post("/api/auth/challenge", new Dictionary<string, object>()),
                        r => { var rd = Json.D(r); nonceShow.Text = "一次性验证码：" + Json.S(rd, "nonce") + "（" + Json.I(rd, "expiresInSec") + " 秒内有效、仅一次，请手动输入）"; },
                        msg => MessageBox.Show(msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                }, false);
                getN.Location = new Point(360, 76);
                sigNonce = new TextBox { Location = new Point(150, 108), Width = 200, Font = FM };
                sigBox.Controls.Add(sigUser); sigBox.Controls.Add(sigPw); sigBox.Controls.Add(getN);
                sigBox.Controls.Add(sigNonce);
                sigBox.Controls.Add(Lab("一次性验证码：", FS, Color.Black).At(12, 112));
                nonceShow = new Label { Text = "", Location = new Point(360, 112), AutoSize = true, Font = FS, ForeColor = BLUE };
                sigBox.Controls.Add(nonceShow);
                sigBox.Controls.Add(Lab("签署说明（≥3 字）：", FS, Color.Black).At(12, 142));
                sigReason = new TextBox { Location = new Point(150, 138), Width = 400, Font = F };
                sigBox.Controls.Add(sigReason);
                var agree = new CheckBox { Text = "我确认以上信息如实填写，自愿签署；签署将被记录并关联到本记录", Location = new Point(12, 168), AutoSize = true, Font = FS };
                // The consent checkbox is kept in the group box's Tag so the submit handler can
                // read it back by casting.
                sigBox.Tag = agree;
                sigBox.Controls.Add(agree);
                wrap.Controls.Add(sigBox);
            }

            // This label shows both the local required-field message and any error text from the
            // step request.
            var err = new Label { Font = F, ForeColor = Color.FromArgb(185, 28, 28), AutoSize = true, MaximumSize = new Size(980, 0) };
            wrap.Controls.Add(err);
            // submit is declared first so its own click handler can disable and re-enable it.
            Button submit = null;
            submit = Btn(Json.S(step, "type") == "signature" ? "提交并签署（完成本步骤）" : "完成本步骤", (s, e) =>
            {
                // 必填
                var values = new Dictionary<string, object>();
                bool missing = false;
                // Each field's value is its control's Text, or "" if no control was registered;
                // required means non-empty only, so whitespace passes.
                if (formArr != null) foreach (object f in formArr)
                {
                    var fd = Json.D(f);
                    string v = inputs.ContainsKey(Json.S(fd, "key")) ? inputs[Json.S(fd, "key")].Text : "";
                    values[Json.S(fd, "key")] = v;
                    if (Json.B(fd, "required") && v.Length == 0) missing = true;
                }
                // When a required field is empty, nothing is posted.
                if (missing) { err.Text = "请填写本步骤全部必填项（带 * 的字段）。"; return; }
                var payload = new Dictionary<string, object> { { "code", code }, { "values", values } };
                if (Json.S(step, "type") == "signature")
                {
                    var ag = (CheckBox)sigBox.Tag;
                    // The password is sent as typed, the other signature fields are trimmed, and
                    // the checkbox state is sent as a boolean.
                    payload["sign"] = new Dictionary<string, object>
                    {
                        { "username", sigUser.Text.Trim() }, { "password", sigPw.Text },
                        { "nonce", sigNonce.Text.Trim() }, { "reason", sigReason.Text.Trim() }, { "agreed", ag.Checked }
                    };
                }
                // Disabling the button during the request keeps a second click from posting the
                // step twice; both callbacks re-enable it.
                submit.Enabled = false;
                // On success the view navigates to the workflow page and opens the record using
                // the recordKey from the response, not the locally captured recKey.
                Safe.Fetch(() => h.Api.Post("/api/records/" + recKey + "/step", payload),
                    r => { submit.Enabled = true; err.Text = ""; var rr = Json.D(r); h.Nav("workflow"); OpenRecordTab(h, FindTabs(h.Win), Json.S(rr, "recordKey")); },
                    msg => { submit.Enabled = true; err.Text = msg; });
            }, true);
            wrap.Controls.Add(submit);
        }

        /// <summary>
        /// Sets the label's position and returns the same label, so creation and placement fit in
        /// one Controls.Add call.
        /// </summary>
        private static Label At(this Label l, int x, int y) { l.Location = new Point(x, y); return l; }

        // ---------- 场景练习 ----------
        public static void ShowQuiz(Host h, Panel p)
        {
            LoadContent(h);
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            p.Controls.Add(flow);
            // The questions come from the quiz section of the loaded content, which LoadContent is
            // called for first.
            var qs = Json.A(Json.G(Json.D(Json.G(h.Content, "quiz")), "questions"));
            int idx = 0, right = 0;
            // The quiz and best dictionaries are created and attached to h.State on first use, so
            // a later SaveState includes them.
            var quiz = Json.D(Json.G(h.State, "quiz")); if (quiz == null) { quiz = new Dictionary<string, object>(); h.State["quiz"] = quiz; }
            var best = Json.D(Json.G(quiz, "best")); if (best == null) { best = new Dictionary<string, object>(); quiz["best"] = best; }
            // Best scores are kept under "cra" or "crc" for those roles; every other role shares
            // the "all" bucket.
            string qk = h.Role == "cra" ? "cra" : (h.Role == "crc" ? "crc" : "all");
            // The wrong-answer list lives outside render, so it collects question texts across the
            // whole round; only "again" clears it.
            var wrongs = new ListBox { Width = 980, Height = 160, Font = F };
            Label qlab = null; RadioButton[] opts = new RadioButton[4]; Label feed = null; Label prog = null; Button next = null;
            // render starts as null and is then assigned, so the lambda and the button handlers
            // can call it recursively.
            Action render = null;
            render = () =>
            {
                // The review list is kept across rounds, so it is taken out before the rest is disposed.
                flow.Controls.Remove(wrongs);
                ClearDisposing(flow);
                flow.Controls.Add(Lab("场景练习（" + qs.Count + " 题 · 选完立即看解析 · 成绩计入本账号）", FH, Color.Black));
                // On the finish screen idx equals qs.Count, so the line stays at the last question.
                prog = Lab("第 " + Math.Min(idx + 1, qs.Count) + " / " + qs.Count + " 题 · 已答对 " + right, F, MUT);
                flow.Controls.Add(prog);
                // idx reaching qs.Count marks the end of a round and switches to the result
                // screen.
                if (idx >= qs.Count)
                {
                    flow.Controls.Add(Lab("本轮完成：" + right + " / " + qs.Count, new Font("Microsoft YaHei UI", 14f, FontStyle.Bold), Color.FromArgb(22, 101, 52)));
                    // The best score is saved only when it is strictly higher: a stored best of 3
                    // with 5 right saves 5, while 3 right saves nothing.
                    long bv = Json.I(best, qk); if (right > bv) { best[qk] = (long)right; h.SaveState(); }
                    // The review heading and list appear only when at least one answer was wrong.
                    if (wrongs.Items.Count > 0)
                    {
                        flow.Controls.Add(Lab("错题回顾：", F, Color.FromArgb(150, 63, 3)));
                        flow.Controls.Add(wrongs);
                    }
                    var again = Btn("再练一轮", (s, e) => { idx = 0; right = 0; wrongs.Items.Clear(); render(); }, true);
                    flow.Controls.Add(again);
                    return;
                }
                var q = Json.D(qs[idx]);
                qlab = Lab(Json.S(q, "q"), F, Color.Black);
                flow.Controls.Add(qlab);
                var opgrp = new GroupBox { Text = "请选择", Font = FB, Width = 980, Height = 150 };
                // Option slots without an option stay null, and the judge loop skips them.
                opts = new RadioButton[4];
                int oy = 24;
                var oa = Json.A(Json.G(q, "options"));
                for (int i = 0; i < oa.Count; i++)
                {
                    opts[i] = new RadioButton { Text = Convert.ToString(oa[i]), Location = new Point(14, oy), AutoSize = true, Font = F, Tag = i };
                    opgrp.Controls.Add(opts[i]); oy += 28;
                }
                flow.Controls.Add(opgrp);
                feed = new Label { Font = F, ForeColor = Color.Black, AutoSize = true, MaximumSize = new Size(960, 0) };
                flow.Controls.Add(feed);
                Button sub = null;
                sub = Btn("判定", (s, e) =>
                {
                    // choice ends as the index of the checked button, or -1 when none is checked,
                    // which shows a prompt instead of judging.
                    int choice = -1; for (int i = 0; i < 4; i++) if (opts[i] != null && opts[i].Checked) choice = i;
                    if (choice < 0) { feed.Text = "请先选择一个答案。"; return; }
                    // Judging disables the button so the same question cannot add to right or
                    // wrongs a second time.
                    sub.Enabled = false;
                    // answer is a zero-based option index: an answer of 2 is correct only when the
                    // third option is checked.
                    long ans = Json.I(q, "answer"); bool ok = choice == ans; if (ok) right++; else wrongs.Items.Add(Json.S(q, "q"));
                    feed.Text = (ok ? "✔ 正确。" : "✘ 答错了。") + "\n解析：" + Json.S(q, "explain");
                    if (next != null) next.Visible = true;
                }, true);
                flow.Controls.Add(sub);
                // The next button stays hidden until the question is judged; it advances idx and
                // re-renders, which shows the result screen after the last question.
                next = Btn("下一题 →", (s, e) => { idx++; render(); }, false);
                next.Visible = false;
                flow.Controls.Add(next);
            };
            render();
        }

        // ---------- 案例库 ----------
        public static void ShowCases(Host h, Panel p)
        {
            LoadContent(h);
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 260, SplitterWidth = 4 };
            p.Controls.Add(split);
            split.SplitterDistance = 260;
            var cases = Json.A(Json.G(Json.D(Json.G(h.Content, "cases")), "cases"));
            var lb = new ListBox { Dock = DockStyle.Fill, Font = F };
            // The list holds only titles, so this maps each list position to its case object for
            // the detail view.
            var idx = new Dictionary<int, object>();
            if (cases != null) foreach (object c in cases)
            {
                idx[lb.Items.Count] = c;
                lb.Items.Add(Json.S(Json.D(c), "title"));
            }
            split.Panel1.Controls.Add(lb);
            var detail = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 0, 0, 0) };
            split.Panel2.Controls.Add(detail);
            Action<object> render = o =>
            {
                ClearDisposing(detail);
                var c = Json.D(o);
                detail.Controls.Add(Lab(Json.S(c, "title"), FH, Color.Black));
                detail.Controls.Add(Lab("背景：" + Json.S(c, "background"), F, Color.Black));
                var fs = Json.A(Json.G(c, "findings"));
                string fl = "";
                // Each finding goes on its own line with a marker; TrimEnd removes the last
                // newline.
                if (fs != null) foreach (object x in fs) fl += "🔎 " + Convert.ToString(x) + "\n";
                detail.Controls.Add(Lab("核查发现：\n" + fl.TrimEnd(), F, Color.FromArgb(120, 53, 15)));
                var hd = Json.A(Json.G(c, "handling"));
                string hl = "";
                // Handling steps are numbered from 1 in list order.
                if (hd != null) { int i = 1; foreach (object x in hd) { hl += (i++) + ". " + Convert.ToString(x) + "\n"; } }
                detail.Controls.Add(Lab("处理：\n" + hl.TrimEnd(), F, DARK_TEAL));
                detail.Controls.Add(Lab("💡 教训：" + Json.S(c, "lesson"), F, Color.FromArgb(76, 29, 149)));
            };
            lb.SelectedIndexChanged += (s, e) =>
            {
                // SelectedIndex is -1 when the selection is cleared, and the guard skips rendering
                // in that case.
                if (lb.SelectedIndex >= 0 && idx.ContainsKey(lb.SelectedIndex)) render(idx[lb.SelectedIndex]);
            };
            // Selecting the first item raises SelectedIndexChanged, so the first case shows at
            // once; with no cases the detail pane stays empty.
            if (cases != null && cases.Count > 0) lb.SelectedIndex = 0;
        }

        // ---------- 账号中心 ----------
        public static void ShowSecurity(Host h, Panel p)
        {
            LoadContent(h);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            p.Controls.Add(tabs);
            // 我的账号
            var me = new TabPage("我的账号");
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            me.Controls.Add(flow);
            flow.Controls.Add(Lab("账号：" + h.UserName + " · 姓名：" + Json.S(h.Me, "fullName") + " · 角色：" + RoleLabel(h, h.Role) + (Json.B(h.Me, "isDemo") ? "（演示账号）" : ""), FH, Color.Black));
            flow.Controls.Add(Lab("上次登录：" + Json.S(h.Me, "lastLoginAt") + " · 临时口令待修改：" + (Json.B(h.Me, "mustChangePassword") ? "是" : "否"), FS, MUT));
            var pms = Json.A(Json.G(h.Me, "permissions"));
            // Permissions are joined with two spaces each, and Trim drops the leading spaces.
            string pl = ""; if (pms != null) foreach (object x in pms) pl += "  " + Convert.ToString(x);
            flow.Controls.Add(Lab("权限：" + pl.Trim(), FS, MUT));
            // 改口令
            var chg = new GroupBox { Text = "修改我的口令", Font = FB, Width = 560, Height = 150 };
            flow.Controls.Add(chg);
            chg.Controls.Add(Lab("原口令", FS, Color.Black).At(12, 26));
            var oldP = new TextBox { Location = new Point(120, 22), Width = 200, UseSystemPasswordChar = true, Font = F };
            chg.Controls.Add(oldP);
            chg.Controls.Add(Lab("新口令（≥8 位，含 3 类字符）", FS, Color.Black).At(12, 56));
            var n1 = new TextBox { Location = new Point(200, 52), Width = 200, UseSystemPasswordChar = true, Font = F };
            chg.Controls.Add(n1);
            chg.Controls.Add(Lab("重复新口令", FS, Color.Black).At(12, 86));
            var n2 = new TextBox { Location = new Point(120, 82), Width = 200, UseSystemPasswordChar = true, Font = F };
            chg.Controls.Add(n2);
            var changeBtn = Btn("修改口令", (s, e) =>
            {
                // The only check here is that both new-password entries match; the length and
                // character-class rule in the label is not tested before posting.
                if (n1.Text != n2.Text) { MessageBox.Show("两次输入的新口令不一致。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // On success all three password boxes are cleared; on failure the returned message
                // is shown and the inputs are kept.
                Safe.Fetch(() => h.Api.Post("/api/auth/password", new Dictionary<string, object> { { "oldPassword", oldP.Text }, { "newPassword", n1.Text } }),
                    _ => { MessageBox.Show("口令已修改。", "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Information); oldP.Text = n1.Text = n2.Text = ""; },
                    msg => MessageBox.Show(msg, "PriteTor", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }, true);
            changeBtn.Location = new Point(340, 110);
            chg.Controls.Add(changeBtn);
            tabs.TabPages.Add(me);
            // 权限矩阵
            var matrixTab = new TabPage("权限矩阵");
            var pf = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            matrixTab.Controls.Add(pf);
            var roles = Json.D(Json.G(h.Meta, "roles"));
            var permKeys = Json.A(Json.G(h.Meta, "permissions"));
            var dgv = Dgv(new[] { "权限", "CRA", "CRC", "研究者", "QA", "管理员" });
            // The grid grows 22 pixels per permission over a base of 60, capped at 480: 10
            // permissions give 280, and 20 or more hit the cap.
            dgv.Width = 900; dgv.Height = Math.Min(60 + permKeys.Count * 22, 480);
            foreach (object p2 in permKeys)
            {
                string pk = Convert.ToString(p2);
                var rowV = new[] { pk, "", "", "", "", "" };
                // The key order matches the header columns after "权限", so rowV[i + 1] lands under
                // the right role.
                string[] keys = { "cra", "crc", "pi", "qa", "admin" };
                for (int i = 0; i < 5; i++)
                {
                    var r = Json.D(Json.G(roles, keys[i]));
                    var arr = Json.A(Json.G(r, "permissions"));
                    bool has = false;
                    // A permission is marked only when it appears in that role's permissions list;
                    // a role missing from the metadata shows "—" in every row.
                    if (arr != null) foreach (object a in arr) if (Convert.ToString(a) == pk) has = true;
                    rowV[i + 1] = has ? "✓" : "—";
                }
                AddRow(dgv, rowV);
            }
            pf.Controls.Add(dgv);
            pf.Controls.Add(Lab("系统管理员持全部权限，但工作流步骤的角色门不含 admin——不能作为 GxP 记录的唯一签署人。", FS, MUT));
            tabs.TabPages.Add(matrixTab);
            // Admins get the user-management tab; admins and QA get the audit tab.
            if (h.Role == "admin") tabs.TabPages.Add(AdminUsersTab(h));
            if (h.Role == "admin" || h.Role == "qa") tabs.TabPages.Add(AuditTab(h));
        }
    }
}
