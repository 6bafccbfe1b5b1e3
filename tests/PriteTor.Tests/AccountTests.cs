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
            var w = Ui.Open(s);
            w.UITestLogin("demo_cra", "wrong-password");
            Assert.True(Ui.Pump(() => Ui.HasText(w, "口令错误")), "the service's message is shown");
            Assert.False(w.ShellShown);
            w.UITestLogin("demo_cra", Service.DemoPassword);
            Assert.True(Ui.Pump(() => w.ShellShown));
            Assert.True(Ui.HasText(w, "@demo_cra"));
            w.Dispose();
        }

        [Fact]
        public void LogoutFromTheStatusBarReturnsToLogin()
        {
            var w = Ui.Login(s, "demo_crc");
            var strip = Ui.Find<StatusStrip>(w);
            strip.Items.Cast<ToolStripItem>().Last().PerformClick();
            Assert.True(w.LoginShown && !w.ShellShown);
            Assert.NotNull(Ui.Button(w, "登录"));
            w.Dispose();
        }
    
        [Fact]
        public void TaskIsAddedAfterATooShortTitleIsRefusedThenDeleted()
        {
            var w = Ui.Login(s, "demo_pi");
            w.UITestNavigate("tasks");
            string refusal = null;
            Ui.OnModal(() => Ui.Button(w, "新增任务").PerformClick(), dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "x";
                refusal = Ui.OnModal(() => Ui.Button(dlg, "添加").PerformClick(), box => box.Close());
                Ui.Find<TextBox>(dlg).Text = "核对 ISF 缺项";
                Ui.Button(dlg, "添加").PerformClick();
            });
            Assert.Contains("请填写任务内容", refusal);
            var grid = Ui.Find<DataGridView>(w);
            Assert.Equal("核对 ISF 缺项", grid.Rows[0].Cells[0].Value);
            Assert.True(Ui.Pump(() => Json.A(Json.G(Json.D(s.Api("demo_pi").Get("/api/state")), "tasks")).Count == 1), "saved");
            grid.Rows[0].Selected = true;
            Ui.Button(w, "删除所选").PerformClick();
            Assert.Equal(0, grid.Rows.Count);
            Assert.True(Ui.Pump(() => Json.A(Json.G(Json.D(s.Api("demo_pi").Get("/api/state")), "tasks")).Count == 0), "deletion saved");
            w.Dispose();
        }
    }
}
