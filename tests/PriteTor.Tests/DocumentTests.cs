/*
 * Tests the document registry page for several demo accounts against the shared Service fixture.
 * NewDoc creates each test's document through the API so that the test works on its own record.
 * Open and Move then act through the window as a user would: Open clicks the registry row and
 * waits for the detail card, and Move presses a transition button, answers its dialog, and returns
 * the refusal shown in red or null. The gap scan test also reads the CSV that the page exports.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PriteTor.Tests
{
    // 研究文档: creation, transitions with their rules, the version chain, the gap scan and its CSV.
    public class DocumentTests : IClassFixture<Service>
    {
        readonly Service s;
        public DocumentTests(Service s) { this.s = s; }

        [Fact]
        public void DocumentIsRefusedWithoutACategoryThenCreatedAsDraft()
        {
            var w = Ui.Login(s, "demo_cra");
            w.UITestNavigate("documents");
            string refusal = null;
            Ui.OnModal(() => Ui.Button(w, "建档").PerformClick(), dlg =>
            {
                var cat = Ui.Find<ComboBox>(dlg);
                // The categories fill in after the dialog opens, hence the wait.
                Assert.True(Ui.Pump(() => cat.Items.Count > 0), "categories");
                Ui.Find<TextBox>(dlg).Text = "第 4 次监查访视报告";
                // An index of -1 clears any preselected category so that the empty choice is
                // refused.
                cat.SelectedIndex = -1;
                Ui.Button(dlg, "建档").PerformClick();
                refusal = Error(dlg).Text;
                // The category is picked by its code prefix, because the item texts begin with the
                // code.
                cat.SelectedIndex = cat.Items.Cast<string>().ToList().FindIndex(x => x.StartsWith("8.3.10"));
                Ui.Button(dlg, "建档").PerformClick();
            });
            Assert.Equal("请选择文件类别", refusal);
            var g = Registry(w);
            Assert.True(Ui.Pump(() => g.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[1].Value == "第 4 次监查访视报告")), "listed");
            var row = g.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == "第 4 次监查访视报告");
            // Cells 2 to 6 are category, phase, state, version and creator; a new document starts
            // as a draft at v0.1.
            Assert.Equal(new object[] { "8.3.10", "试验中", "草稿", "v0.1", "demo_cra" }, row.Cells.Cast<DataGridViewCell>().Skip(2).Take(5).Select(c => c.Value));
            w.Hide();
        }

        [Fact]
        public void ReviewByTheCreatorThenApprovalByAnotherAccountShowInTheVersionChain()
        {
            // Created as a draft by demo_crc, then submitted through the window by that same
            // account.
            var id = NewDoc("demo_crc", "研究者手册 第 4 版", "8.2.1", false);
            var w = Ui.Login(s, "demo_crc");
            w.UITestNavigate("documents");
            Open(w, id);
            Assert.Null(Move(w, "待审", ""));
            Assert.True(Ui.Pump(() => Ui.HasText(w, "状态：待审")), "in review");
            w.Hide();

            // Approval comes from a different account, and the version moves from v0.1 to v1.0.
            w = Ui.Login(s, "demo_qa");
            w.UITestNavigate("documents");
            Open(w, id);
            Assert.Null(Move(w, "已批准", "与申办方终版一致"));
            Assert.True(Ui.Pump(() => Ui.HasText(w, "状态：已批准　版本：v1.0")), "approved");
            var chain = Ui.Find<DataGridView>(w, x => x.Columns[0].HeaderText == "版本");
            // Each chain row is joined from version, action, account and comment. The first two
            // rows have no comment, hence their trailing space.
            Assert.Equal(new[] { "v0.1 建档 demo_crc ", "v0.1 提交审核 demo_crc ", "v1.0 批准 demo_qa 与申办方终版一致" },
                chain.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[2].Value + " " + r.Cells[3].Value + " " + r.Cells[5].Value));
            w.Hide();
        }

        [Fact]
        public void CreatorCannotApproveAndAReturnToDraftNeedsAReason()
        {
            var id = NewDoc("demo_pi", "知情同意书 3.0 版", "8.2.3", true);
            var w = Ui.Login(s, "demo_pi");
            w.UITestNavigate("documents");
            Open(w, id);
            // The creator's own approval is refused for separation of duties. A comment made only
            // of spaces counts as no reason.
            Assert.Contains("职责分离", Move(w, "已批准", ""));
            Assert.Contains("必须填写理由", Move(w, "草稿", "  "));
            Assert.Null(Move(w, "草稿", "页码缺失"));
            // Going back to draft raises the minor version from v0.1 to v0.2.
            Assert.True(Ui.Pump(() => Ui.HasText(w, "状态：草稿　版本：v0.2")), "back to draft");
            w.Hide();
        }

        [Fact]
        public void GapScanCountsAnApprovalAndItsCsvExportWritesTheScan()
        {
            var id = NewDoc("demo_pi", "临床研究报告 终版", "8.4.8", true);
            var w = Ui.Login(s, "demo_qa");
            w.UITestNavigate("documents");
            // The second tab holds the gap scan.
            Ui.Find<TabControl>(w).SelectedIndex = 1;
            var g = Ui.Find<DataGridView>(w, x => x.Columns[0].HeaderText == "阶段");
            // Joins the cells from the fourth column on of the 8.4.8 row, which are the existing
            // count, the approved count and the verdict.
            System.Func<string> row = () => string.Join(" ", g.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells[1].Value == "8.4.8").SelectMany(r => r.Cells.Cast<DataGridViewCell>().Skip(3).Select(c => c.Value)));
            Assert.True(Ui.Pump(() => row() == "1 0 ⚠ 无已批准版本"), "before: " + row());
            Assert.True(Ui.HasText(w, "就绪 4　缺失 2　无已批准版本 3"));

            // Approved through the API by demo_qa rather than the creator demo_pi, so the
            // separation rule allows it. The page shows the change only after 刷新扫描 is clicked.
            s.Api("demo_qa").Post("/api/documents/" + id + "/transition", new Dictionary<string, object> { { "to", "approved" } });
            Ui.Button(w, "刷新扫描").PerformClick();
            Assert.True(Ui.Pump(() => row() == "1 1 ✓ 就绪"), "after: " + row());
            // Ready 5, missing 2 and unapproved 2 make 9 categories, and 5 / 9 = 0.556 rounds to
            // 56%.
            Assert.True(Ui.HasText(w, "就绪 5　缺失 2　无已批准版本 2　建档就绪度 56%"));

            var path = Path.Combine(s.Data, "gaps.csv");
            Ui.SaveAs(() => Ui.Button(w, "导出缺口 CSV").PerformClick(), path);
            // Any leading byte order mark is trimmed and lines are split on CRLF. The 10 lines are
            // the header plus the 9 categories.
            var lines = File.ReadAllText(path).TrimStart('\uFEFF').Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            Assert.Equal(10, lines.Length);
            Assert.Equal("阶段,类别,必需文件,现存,已批准,判定", lines[0]);
            Assert.Contains("试验后,8.4.8,临床研究报告,1,1,就绪", lines);
            Assert.Contains("试验后,8.4.5,试验结束监查报告,0,0,缺失", lines);
            // Only the start of the 8.2.3 line is fixed, because its counts depend on documents
            // that other tests in the shared fixture have created.
            Assert.Contains("试验前,8.2.3,知情同意书及提供给受试者的其他书面资料,", lines.First(l => l.Contains("8.2.3")));
            w.Hide();
        }

        /// <summary>
        /// Creates the document as the given user and returns its id. With review true, it also
        /// moves it to the submitted state so that it can be approved or sent back.
        /// </summary>
        string NewDoc(string user, string title, string category, bool review)
        {
            var api = s.Api(user);
            var id = Json.S(Json.D(api.Post("/api/documents", new Dictionary<string, object> { { "title", title }, { "category", category } })), "id");
            if (review) api.Post("/api/documents/" + id + "/transition", new Dictionary<string, object> { { "to", "review" } });
            return id;
        }

        static DataGridView Registry(MainWin w) { return Ui.Find<DataGridView>(w, x => x.Columns[0].HeaderText == "编号"); }

        /// <summary>
        /// A dialog's refusal is located as its label drawn in Firebrick.
        /// </summary>
        static Label Error(Control dlg) { return Ui.Find<Label>(dlg, l => l.ForeColor == Color.Firebrick); }

        // Clicks the document's row in the registry, as the user does, and waits for its detail card.
        static void Open(MainWin w, string id)
        {
            var g = Registry(w);
            Assert.True(Ui.Pump(() => g.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[0].Value == id)), "listed " + id);
            var i = g.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == id).Index;
            Ui.ClickCell(g, 1, i);
            Assert.True(Ui.Pump(() => Ui.HasText(w, id + " · ")), "detail of " + id);
        }

        // Clicks "→ state" in the detail and answers the transition dialog; returns its refusal, or null when it closed.
        static string Move(MainWin w, string state, string comment)
        {
            string refusal = null;
            Assert.True(Ui.Pump(() => Ui.Button(w, "→ " + state) != null), "button → " + state);
            Ui.OnModal(() => Ui.Button(w, "→ " + state).PerformClick(), dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = comment;
                Ui.Button(dlg, "确认流转").PerformClick();
                // Waits until the dialog either closes, meaning the transition was accepted, or
                // shows an error text. A dialog still visible afterwards means the transition was
                // refused.
                Ui.Pump(() => !dlg.Visible || Error(dlg).Text.Length > 0);
                if (dlg.Visible) { refusal = Error(dlg).Text; dlg.Close(); }
            });
            return refusal;
        }
    }
}
