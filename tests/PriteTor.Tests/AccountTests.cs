/*
 * Drives MainWin through its login view, the task page and the security page against the Service
 * fixture. xUnit shares one fixture instance across every test in this class. Each test checks
 * what the window shows and, through s.Api, what the service then holds. The Ui helpers find
 * controls by type or text, click buttons, answer modal dialogs, and pump messages until a
 * condition holds. Because the fixture is shared, tests that change accounts first create their
 * own users (pw.user, new.cra, lock.user) instead of altering the demo accounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PriteTor.Tests
{
    // Login, logout and the account pages, through the window against the stand-in service.
    public class AccountTests : IClassFixture<Service>
    {
        readonly Service s;
        public AccountTests(Service s) { this.s = s; }

        [Fact]
        public void LoginIsRefusedWithTheServiceMessageThenAcceptedIntoTheShell()
        {
            // Before any input, the login view must show the password policy and the demo password
            // hint.
            var w = Ui.Open(s);
            Assert.True(Ui.HasText(w, "口令 ≥ 8 位 · 失败 5 次锁定 15 分钟") && Ui.HasText(w, "演示账号统一口令：" + Service.DemoPassword));
            // The demo account button fills the user-name box, which is the first TextBox the
            // search finds.
            Ui.Button(w, "QA 专员").PerformClick();
            Assert.Equal("demo_qa", Ui.Find<TextBox>(w).Text);
            // With the password box still empty, the login button is answered with 请输入用户名与口令。 and
            // the shell does not open.
            Ui.Button(w, "登录").PerformClick();
            Assert.True(Ui.HasText(w, "请输入用户名与口令。"), "an empty password is refused");
            w.UITestLogin("demo_cra", "wrong-password");
            // Pump is needed because this text appears only after the service has answered. The
            // check is that the service's own wording reaches the screen.
            Assert.True(Ui.Pump(() => Ui.HasText(w, "口令错误")), "the service's message is shown");
            Assert.False(w.ShellShown);
            w.UITestLogin("demo_cra", Service.DemoPassword);
            Assert.True(Ui.Pump(() => w.ShellShown));
            Assert.True(Ui.HasText(w, "@demo_cra"));
            w.Hide();
        }

        // Every page's requests go through Safe.Fetch and every state save through Safe.Run. Their
        // results for a window whose handle is gone (here one not shown yet) are dropped, and the
        // program goes on.
        [Fact]
        public void ResultsForAWindowWithoutAHandleAreDroppedAndTheProgramGoesOn()
        {
            // This window is never shown, so it gets no handle and OnShown never sets the anchor;
            // the test assigns Safe.Anchor by hand.
            var w = new MainWin(s.Port.ToString(), Service.Root);
            Safe.Anchor = w;
            // Both calls do reach the service. Their callbacks, or the lack of them, must neither
            // create the window's handle nor throw into the test.
            Safe.Fetch(() => s.Api("demo_cra").Get("/api/state"), r => { }, m => { });
            Safe.Run(() => s.Api("demo_cra").Put("/api/state", new Dictionary<string, object>()), null);
            Ui.Wait(1500);
            // After the wait for the background work, the window must still have no handle.
            Assert.False(w.IsHandleCreated);
            w.Dispose();
            // A normal login afterwards shows that the program and the shared fixture still work
            // after the dropped results.
            Ui.Login(s, "demo_cra").Hide();
        }

        [Fact]
        public void LogoutFromTheStatusBarAndFromARoleGateReturnsToLogin()
        {
            var w = Ui.Login(s, "demo_crc");
            var strip = Ui.Find<StatusStrip>(w);
            // The logout button is the last status strip item, added after the status text and the
            // account label.
            strip.Items.Cast<ToolStripItem>().Last().PerformClick();
            Assert.True(w.LoginShown && !w.ShellShown);
            Assert.NotNull(Ui.Button(w, "登录"));
            w.UITestLogin("admin", Service.DemoPassword);
            Assert.True(Ui.Pump(() => w.ShellShown));
            // Admin opens a workflow record. That page stops the admin role and offers only a
            // logout to switch identity, which leads back to the login view.
            w.UITestNavigate("workflow");
            var grid = Ui.Find<DataGridView>(w);
            Assert.True(Ui.Pump(() => grid.Rows.Count > 0), "records");
            Ui.ClickCell(grid, 0, 0, true);
            Assert.True(Ui.Pump(() => Ui.Button(w, "退出登录（切换身份）") != null), "the role gate stops admin");
            Ui.Button(w, "退出登录（切换身份）").PerformClick();
            Assert.True(w.LoginShown && !w.ShellShown);
            w.Hide();
        }

        [Fact]
        public void TaskIsAddedAfterATooShortTitleIsRefusedThenDeleted()
        {
            var w = Ui.Login(s, "demo_pi");
            w.UITestNavigate("tasks");
            string refusal = null;
            // OnModal performs the click, hands the dialog that opens to the callback, and returns
            // the dialog's message text. Here the return value is not needed.
            Ui.OnModal(() => Ui.Button(w, "新增任务").PerformClick(), dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "x";
                // A one-character title is refused with a message box opened on top of the task
                // dialog. The task dialog stays open for the second, valid title.
                refusal = Ui.OnModal(() => Ui.Button(dlg, "添加").PerformClick(), box => box.Close());
                Ui.Find<TextBox>(dlg).Text = "核对 ISF 缺项";
                Ui.Button(dlg, "添加").PerformClick();
            });
            Assert.Contains("请填写任务内容", refusal);
            var grid = Ui.Find<DataGridView>(w);
            // The grid shows the new task at once. The saved state is polled because
            // Host.SaveState sends it on a background thread.
            Assert.Equal("核对 ISF 缺项", grid.Rows[0].Cells[0].Value);
            Assert.True(Ui.Pump(() => Json.A(Json.G(Json.D(s.Api("demo_pi").Get("/api/state")), "tasks")).Count == 1), "saved");
            grid.Rows[0].Selected = true;
            Ui.Button(w, "删除所选").PerformClick();
            Assert.Equal(0, grid.Rows.Count);
            Assert.True(Ui.Pump(() => Json.A(Json.G(Json.D(s.Api("demo_pi").Get("/api/state")), "tasks")).Count == 0), "deletion saved");
            // Two clicks on a column header, then the task in the first row deleted: that task goes.
            Ui.Button(w, "添加 3 条演示任务").PerformClick();
            // OnColumnHeaderMouseClick is protected, so it is called through reflection. After two
            // header clicks the row order need not match the order of the tasks in State, so
            // deleting row 0 checks that the selected task is removed, not the task at the same
            // position in State.
            for (int i = 0; i < 2; i++)
                typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(0, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
            string first = Convert.ToString(grid.Rows[0].Cells[0].Value);
            grid.Rows[0].Selected = true;
            Ui.Button(w, "删除所选").PerformClick();
            System.Collections.ArrayList saved = null;
            // Three demo tasks minus the deleted one leave two. The assignment inside the lambda
            // keeps the last list read for the next assertion.
            Assert.True(Ui.Pump(() => (saved = Json.A(Json.G(Json.D(s.Api("demo_pi").Get("/api/state")), "tasks"))).Count == 2), "deletion saved");
            Assert.DoesNotContain(first, saved.Cast<object>().Select(t => Json.S(Json.D(t), "title")));
            w.Hide();
        }

        /// <summary>
        /// Creates a CRA account through the admin API. The given password is still marked as
        /// temporary, which the security page reports as 临时口令待修改：是.
        /// </summary>
        static void NewUser(Service s, string name, string password)
        {
            s.Api("admin").Post("/api/users", new Dictionary<string, object> { { "username", name }, { "fullName", name }, { "role", "cra" }, { "password", password } });
        }

        /// <summary>
        /// Returns null when the login inside the action succeeds, otherwise the ApiException
        /// message the service sent, such as 用户名或口令错误.
        /// </summary>
        static string Refusal(Action login)
        {
            try { login(); return null; } catch (ApiException e) { return e.Message; }
        }

        [Fact]
        public void PasswordChangeIsRefusedOnMismatchAndByThePolicyThenDone()
        {
            NewUser(s, "pw.user", "Start#2026");
            var w = Ui.Login(s, "pw.user", "Start#2026");
            w.UITestNavigate("security");
            Assert.True(Ui.HasText(w, "账号：pw.user · 姓名：pw.user · 角色：CRA 临床监查员") && Ui.HasText(w, "临时口令待修改：是"));
            // A CRA sees only two tabs on this page. In the user.manage row of the permission
            // matrix, the cells after the permission name hold one mark per role column, and only
            // the last column is ticked.
            Assert.Equal(new[] { "我的账号", "权限矩阵" }, Ui.Find<TabControl>(w).TabPages.Cast<TabPage>().Select(p => p.Text));
            var matrix = Ui.Find<DataGridView>(w).Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "user.manage");
            Assert.Equal("— — — — ✓", string.Join(" ", matrix.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value)));
            // The boxes of the password group, in control order, are the old password, the new
            // password and its repeat.
            var boxes = Ui.All(Ui.Find<GroupBox>(w, g => g.Text == "修改我的口令")).OfType<TextBox>().ToList();
            Func<string, string, string, string> change = (old, n1, n2) =>
            {
                boxes[0].Text = old; boxes[1].Text = n1; boxes[2].Text = n2;
                return Ui.OnModal(() => Ui.Button(w, "修改口令").PerformClick(), box => box.Close());
            };
            // Each call fills the three boxes, clicks the button, closes the message box and
            // returns its text. Only the last call changes the password, which the two logins
            // below confirm: the old password fails and the new one works.
            Assert.Contains("两次输入的新口令不一致", change("Start#2026", "Next#2026a", "Next#2026b"));
            Assert.Contains("口令至少 8 位", change("Start#2026", "nextpass", "nextpass"));
            Assert.Contains("原口令不正确", change("Wrong#2026", "Next#2026a", "Next#2026a"));
            Assert.Contains("口令已修改", change("Start#2026", "Next#2026a", "Next#2026a"));
            Assert.Contains("用户名或口令错误", Refusal(() => s.Api("pw.user", "Start#2026")));
            Assert.Null(Refusal(() => s.Api("pw.user", "Next#2026a")));
            w.Hide();
        }

        static string Temp(string message)
        {
            // Takes the 12 word characters that follow "：" and a blank line in a message box text.
            // The create and reset messages place the temporary password there.
            return System.Text.RegularExpressions.Regex.Match(message, "：\n\n(\\w{12})").Groups[1].Value;
        }

        static DataGridViewRow Row(DataGridView grid, string user)
        {
            return grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells[0].Value == user);
        }

        /// <summary>
        /// The selection is cleared first so that the next button acts on this one account only.
        /// </summary>
        static void Select(DataGridView grid, string user)
        {
            grid.ClearSelection();
            Row(grid, user).Selected = true;
        }

        [Fact]
        public void AdminCreatesDisablesAndDeletesAUser()
        {
            var w = Ui.Login(s, "admin");
            w.UITestNavigate("security");
            var tabs = Ui.Find<TabControl>(w);
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "用户管理");
            var grid = Ui.Find<DataGridView>(tabs.SelectedTab);
            Assert.True(Ui.Pump(() => Row(grid, "demo_pi") != null), "the accounts are listed");
            bool refused = false;
            // OnModals passes each modal that opens to the next callback in turn and returns their
            // texts in order. Here the create dialog comes first, then the box reporting the new
            // account's temporary password, so seen[1] holds that password.
            var seen = Ui.OnModals(() => Ui.Button(w, "新建用户").PerformClick(), dlg =>
            {
                var boxes = Ui.All(dlg).OfType<TextBox>().ToList();
                boxes[0].Text = "x";
                Ui.Button(dlg, "创建").PerformClick();
                // The bad name is reported inside the create dialog, which stays open for the
                // corrected entry.
                refused = Ui.Pump(() => Ui.HasText(dlg, "用户名须为 3-32 位"));
                boxes[0].Text = "new.cra"; boxes[1].Text = "新 CRA";
                Ui.Button(dlg, "创建").PerformClick();
            }, box => box.Close());
            Assert.True(refused, "a bad user name is refused");
            var temp = Temp(seen[1]);
            Assert.True(Ui.Pump(() => Row(grid, "new.cra") != null), "created");
            Assert.Null(Refusal(() => s.Api("new.cra", temp)));

            Select(grid, "new.cra");
            Ui.Button(w, "禁用/启用").PerformClick();
            // Cells[3] holds the account status. Pump waits because the grid is refilled only
            // after the service answers.
            Assert.True(Ui.Pump(() => Row(grid, "new.cra") != null && (string)Row(grid, "new.cra").Cells[3].Value == "disabled"), "disabled");
            Assert.Contains("账号已停用", Refusal(() => s.Api("new.cra", temp)));
            Select(grid, "new.cra");
            Ui.Button(w, "禁用/启用").PerformClick();
            Assert.True(Ui.Pump(() => Row(grid, "new.cra") != null && (string)Row(grid, "new.cra").Cells[3].Value == "active"), "enabled");
            Select(grid, "new.cra");
            // The password shown in the reset message must work for a login.
            var reset = Temp(Ui.OnModal(() => Ui.Button(w, "重置口令").PerformClick(), box => box.Close()));
            Assert.Null(Refusal(() => s.Api("new.cra", reset)));

            Select(grid, "new.cra");
            // The delete confirmation is answered with OK. Also requiring demo_pi to be listed
            // keeps an empty or reloading grid from passing the check.
            Ui.OnModal(() => Ui.Button(w, "删除").PerformClick(), box => Ui.Button(box, "OK").PerformClick());
            Assert.True(Ui.Pump(() => Row(grid, "demo_pi") != null && Row(grid, "new.cra") == null), "deleted");
            Select(grid, "admin");
            // When the admin tries to delete their own account, the confirmation is accepted first
            // and the service's refusal then arrives as a second box, own[1].
            var own = Ui.OnModals(() => Ui.Button(w, "删除").PerformClick(), box => Ui.Button(box, "OK").PerformClick(), box => box.Close());
            Assert.Contains("不能删除自己的账号", own[1]);
            w.Hide();
        }

        [Fact]
        public void AuditChainIsIntactThenReportedBrokenAfterALineIsAltered()
        {
            var w = Ui.Login(s, "demo_qa");
            w.UITestNavigate("security");
            Assert.True(Ui.Pump(() => Ui.HasText(w, "审计链（HMAC 哈希链）：完整 ✓")), "intact");
            // The service keeps its security log as a file in the fixture's data folder. Changing
            // the text of its first line on disk must make the chain check name entry 1 as
            // altered.
            var log = Path.Combine(s.Data, "security.log");
            var lines = File.ReadAllLines(log);
            lines[0] = lines[0].Replace("首次启动", "首次启动（改）");
            File.WriteAllLines(log, lines);
            w.UITestNavigate("security");
            Assert.True(Ui.Pump(() => Ui.HasText(w, "已破坏！第 1 条内容被篡改")), "broken");
            w.Hide();
        }

        [Fact]
        public void AccountIsLockedAfterFiveWrongPasswords()
        {
            NewUser(s, "lock.user", "Start#2026");
            var w = Ui.Open(s);
            // Each of the first four wrong passwords shows how many attempts remain, 5 - i: after
            // the first it says 4, after the fourth it says 1.
            for (int i = 1; i <= 4; i++)
            {
                w.UITestLogin("lock.user", "Wrong#" + i);
                Assert.True(Ui.Pump(() => Ui.HasText(w, "再错 " + (5 - i) + " 次将锁定账号")), "attempt " + i);
            }
            w.UITestLogin("lock.user", "Wrong#5");
            Assert.True(Ui.Pump(() => Ui.HasText(w, "账号已锁定，请 15 分钟后再试")), "locked");
            // While the account is locked even the correct password is refused, and the password
            // box is emptied.
            w.UITestLogin("lock.user", "Start#2026");
            Assert.True(Ui.Pump(() => Ui.HasText(w, "账号已锁定，请 15 分钟后再试") && Ui.Find<TextBox>(w, t => t.UseSystemPasswordChar).Text == ""), "still locked");
            Assert.False(w.ShellShown);
            w.Hide();
        }
    }
}
