/*
 * Checks the content pages, the checklist page and the quiz through MainWin. Results are read both
 * from the controls and from the user's state as stored on the service: State and Entry fetch what
 * Host.SaveState has sent. NoChecklistService runs the same service from a temporary copy of its
 * root that lacks checklists.json, and NoChecklistPageTests uses it to check that the checklist
 * page still opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PriteTor.Tests
{
    // The content pages, the checklists and the quiz, through the window against the stand-in service.
    public class PageTests : IClassFixture<Service>
    {
        readonly Service s;
        public PageTests(Service s) { this.s = s; }

        // Control texts, list items and grid cells.
        static bool Shows(Control root, string text)
        {
            // List items are compared through GetItemText, so the text shown in the list is
            // matched, not the item object's own ToString.
            return Ui.HasText(root, text)
                || Ui.All(root).OfType<ListBox>().Any(l => l.Items.Cast<object>().Any(i => l.GetItemText(i).Contains(text)))
                || Ui.All(root).OfType<DataGridView>().Any(g => g.Rows.Cast<DataGridViewRow>().Any(r => r.Cells.Cast<DataGridViewCell>().Any(c => Convert.ToString(c.Value).Contains(text))));
        }

        // Types text into a search box and presses Enter.
        static void Search(TextBox box, string text)
        {
            box.Text = text;
            // OnKeyDown is protected, so it is invoked through reflection to deliver Enter the way
            // the page's key handler receives it.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        static IDictionary<string, object> State(Service s, string user)
        {
            return Json.D(s.Api(user).Get("/api/state"));
        }

        // This user's saved entry of a checklist: {checked, note}.
        static IDictionary<string, object> Entry(Service s, string user, string id)
        {
            // A null at any step, such as no checklists key yet or no entry for this id, passes
            // through the Json getters and ends as null.
            return Json.D(Json.G(Json.D(Json.G(State(s, user), "checklists")), id));
        }

        [Fact]
        public void EachContentPageRendersWithSomeOfItsContent()
        {
            var w = Ui.Login(s, "demo_qa");
            var pages = new Dictionary<string, string> {
                { "home", "可执行工作流" }, { "learn", "CRA · Clinical Research Associate" }, { "lifecycle", "从伦理批件到首位受试者" },
                { "cra", "Site Initiation Visit (SIV)" }, { "crc", "Subject Visit Coordination" }, { "templates", "Monitoring Follow-up Letter" },
                { "regs", "ICH E6(R2) 药物临床试验质量管理规范" }, { "cases", "旧版知情同意书仍在使用" },
                { "glossary", "SDV · Source Data Verification" }, { "about", "工作流 8 条" } };
            // Each page must build without an exception, or UITestNavigate returns false, and must
            // show its sample text.
            foreach (var p in pages)
            {
                Assert.True(w.UITestNavigate(p.Key), p.Key);
                Assert.True(Shows(w, p.Value), p.Key + " shows " + p.Value);
            }
            w.Hide();
        }

        [Fact]
        public void LearningPagesShowTheirTabsPhasesAndFilteredHandbook()
        {
            var w = Ui.Login(s, "demo_cra");
            w.UITestNavigate("learn");
            // The 理念课堂 page has six tabs.
            Assert.Equal(6, Ui.Find<TabControl>(w).TabCount);
            w.UITestNavigate("lifecycle");
            var phases = Ui.Find<ListBox>(w);
            // Selecting the second phase shows its heading.
            phases.SelectedIndex = 1;
            Assert.True(Ui.HasText(w, "2. 入组与随访  ——  按方案执行，边做边核"));
            w.UITestNavigate("cra");
            var list = Ui.Find<ListBox>(w);
            Assert.Equal(new[] { "启动访视", "源数据核查" }, list.Items.Cast<object>().Select(list.GetItemText));
            // The sdv search narrows the handbook list to a single entry.
            Search(Ui.Find<TextBox>(w), "sdv");
            Assert.Equal(new[] { "源数据核查" }, list.Items.Cast<object>().Select(list.GetItemText));
            Assert.True(Ui.HasText(w, "配套清单：[源数据核查（SDV）对照清单]"));
            w.Hide();
        }

        [Fact]
        public void ReferencePagesCopyTemplatesShowDeadlinesAndFilterTheGlossary()
        {
            var w = Ui.Login(s, "demo_crc");
            w.UITestNavigate("templates");
            var copied = Ui.OnModal(() => Ui.Button(w, "复制全部内容").PerformClick(), box => box.Close());
            Assert.Contains("已复制到剪贴板", copied);
            // The copied text must begin with the template's first section.
            Assert.StartsWith("【访视信息】\n试验名称/方案编号：", Clipboard.GetText());
            w.UITestNavigate("regs");
            var cards = Ui.Find<ListBox>(w);
            // The deadline table is on the last card.
            cards.SelectedIndex = cards.Items.Count - 1;
            Assert.True(Shows(w, "常用时限速查表") && Shows(w, "SAE"));
            w.UITestNavigate("glossary");
            var terms = Ui.Find<ListBox>(w);
            Search(Ui.Find<TextBox>(w), "susar");
            Assert.Single(terms.Items);
            Assert.True(Ui.HasText(w, "【可疑且非预期严重不良反应】"), "the detail names the term found");
            w.Hide();
        }

        [Fact]
        public void HomeShowsTheAccountTheFourCountsAndTheRouteButtons()
        {
            // Written straight to the service before login: one task and a best quiz score of 2
            // under the key all, which the home page shows as 2 / 3.
            s.Api("demo_pi").Put("/api/state", new Dictionary<string, object> {
                { "tasks", new[] { new Dictionary<string, object> { { "title", "x1" } } } },
                { "quiz", new Dictionary<string, object> { { "best", new Dictionary<string, object> { { "all", 2 } } } } } });
            var w = Ui.Login(s, "demo_pi");
            Assert.True(Ui.HasText(w, "账号：@demo_pi") && Ui.HasText(w, "角色：主要研究者") && Ui.HasText(w, "subject.write"));
            // None of the 9 checklist items is ticked for this account yet.
            Assert.True(Ui.HasText(w, "核查清单已勾选") && Ui.HasText(w, "0 / 9"));
            Assert.True(Ui.HasText(w, "2 / 3") && Ui.HasText(w, "8 条"));
            Ui.Button(w, "① 理念课堂").PerformClick();
            Assert.Equal(6, Ui.Find<TabControl>(w).TabCount);
            w.UITestNavigate("home");
            Ui.Button(w, "② 试验生命周期").PerformClick();
            Assert.True(Shows(w, "从伦理批件到首位受试者"));
            w.Hide();
        }

        [Fact]
        public void ChecklistTickIsSavedExportedAndResetClearsIt()
        {
            var w = Ui.Login(s, "demo_cra");
            w.UITestNavigate("checklists");
            // Typing in the note box saves the note with no button press, so Pump polls the
            // service until the note arrives.
            Ui.Find<TextBox>(w, t => t.Multiline).Text = "SIV 于周一完成";
            Assert.True(Ui.Pump(() => Json.S(Entry(s, "demo_cra", "siv"), "note") == "SIV 于周一完成"), "note saved");
            Ui.Find<CheckedListBox>(w).SetItemChecked(0, true);
            // Ticking item 0 stores its id, siv-01, in this checklist's checked list.
            Assert.True(Ui.Pump(() => string.Join(",", Json.A(Json.G(Entry(s, "demo_cra", "siv"), "checked")).Cast<object>()) == "siv-01"), "tick saved");
            Assert.True(Shows(w, "启动访视（SIV）核查清单（1/3）"), "count");
            // Reopening the page must show the note again.
            w.UITestNavigate("checklists");
            Assert.Equal("SIV 于周一完成", Ui.Find<TextBox>(w, t => t.Multiline).Text);
            w.Hide();

            // A fresh login reads the state back from the service, so the tick, the count and the
            // note must survive it.
            w = Ui.Login(s, "demo_cra");
            w.UITestNavigate("checklists");
            var items = Ui.Find<CheckedListBox>(w);
            Assert.True(items.GetItemChecked(0) && !items.GetItemChecked(1), "tick shown");
            Assert.True(Shows(w, "启动访视（SIV）核查清单（1/3）"), "count after login");
            Assert.Equal("SIV 于周一完成", Ui.Find<TextBox>(w, t => t.Multiline).Text);
            var csv = Path.Combine(s.Data, "siv.csv");
            Ui.SaveAs(() => Ui.Button(w, "导出 CSV").PerformClick(), csv);
            var lines = File.ReadAllLines(csv);
            // A header plus three items. The fourth column holds ✓ for the ticked item and is
            // empty for the others.
            Assert.Equal(4, lines.Length);
            Assert.StartsWith("1,伦理批件已归档，批准的方案与知情同意书版本号一致,是,✓,", lines[1]);
            Assert.StartsWith("2,授权分工表已由 PI 签字，所有参与人员已完成方案与 GCP 培训,是,,", lines[2]);

            // The reset asks for confirmation first; answering OK clears the ticks, and the saved
            // checked list becomes empty.
            var asked = Ui.OnModal(() => Ui.Button(w, "重置本清单").PerformClick(), box => Ui.Button(box, "OK").PerformClick());
            Assert.Contains("确定清空本清单的全部勾选状态吗", asked);
            Assert.True(Ui.Pump(() => Json.A(Json.G(Entry(s, "demo_cra", "siv"), "checked")).Count == 0), "reset saved");
            Assert.False(Ui.Find<CheckedListBox>(w).GetItemChecked(0));
            Assert.True(Shows(w, "启动访视（SIV）核查清单（0/3）"), "count 0");
            w.Hide();
        }

        // Picks option i of the current question, judges it and returns the feedback.
        static string Answer(MainWin w, int i)
        {
            // The options are the RadioButtons inside the 请选择 group, taken in control order.
            Ui.Find<GroupBox>(w, g => g.Text == "请选择").Controls.OfType<RadioButton>().ElementAt(i).Checked = true;
            Ui.Button(w, "判定").PerformClick();
            var feed = Ui.Find<Label>(w, l => l.Text.Contains("解析：")).Text;
            Ui.Button(w, "下一题").PerformClick();
            return feed;
        }

        [Fact]
        public void QuizJudgesEachAnswerAndSavesOnlyABetterScore()
        {
            var w = Ui.Login(s, "demo_crc");
            w.UITestNavigate("quiz");
            // Judging with no option picked only shows a prompt and does not move to the next
            // question.
            Ui.Button(w, "判定").PerformClick();
            Assert.True(Ui.HasText(w, "请先选择一个答案。"));
            // This round answers wrong, right, right, for a score of 2 / 3, and the one wrong
            // question is listed for another look.
            Assert.Contains("✘ 答错了。\n解析：任何试验相关操作都必须在签署知情同意之后进行", Answer(w, 0));
            Assert.StartsWith("✔ 正确。", Answer(w, 2));
            Assert.StartsWith("✔ 正确。", Answer(w, 0));
            Assert.True(Ui.HasText(w, "本轮完成：2 / 3") && Shows(w, "受试者今天上午 9 点签署了知情同意书"));
            Assert.True(Ui.Find<ListBox>(w, l => l.Items.Count == 1).Visible, "wrong answers listed for review");
            // The best score is stored under the role key crc.
            Assert.True(Ui.Pump(() => Json.I(Json.D(Json.G(Json.D(Json.G(State(s, "demo_crc"), "quiz")), "best")), "crc") == 2), "best saved");
            Ui.Button(w, "再练一轮").PerformClick();
            // A second round scoring 0 must not replace the stored 2.
            Answer(w, 0); Answer(w, 0); Answer(w, 1);
            Assert.True(Ui.HasText(w, "本轮完成：0 / 3"));
            w.Hide();
            w = Ui.Login(s, "demo_crc");
            Assert.True(Ui.HasText(w, "2 / 3"), "the better score stays");
            w.Hide();
        }
    }

    // The stand-in run from a copy of its root without content/checklists.json, so the content
    // it serves has no checklist section.
    public sealed class NoChecklistService : Service
    {
        /// <summary>
        /// The field is static because the path must be computed before the base constructor runs.
        /// It is kept so that Dispose can delete the folder.
        /// </summary>
        static string root;
        public NoChecklistService() : base(root = CopyWithoutChecklists()) { }

        static string CopyWithoutChecklists()
        {
            // Each fixture gets a fresh folder whose name contains a GUID.
            var dir = Path.Combine(Path.GetTempPath(), "pritetor-root-" + Guid.NewGuid().ToString("N"));
            // Only the files directly inside src and content are copied, without subfolders, and
            // checklists.json is left out.
            foreach (var sub in new[] { "src", "content" })
            {
                Directory.CreateDirectory(Path.Combine(dir, sub));
                foreach (var f in Directory.GetFiles(Path.Combine(Root, sub)))
                    if (Path.GetFileName(f) != "checklists.json") File.Copy(f, Path.Combine(dir, sub, Path.GetFileName(f)));
            }
            return dir;
        }

        public override void Dispose()
        {
            base.Dispose();
            // A failed delete is ignored, so a file still in use does not fail the test run.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    public class NoChecklistPageTests : IClassFixture<NoChecklistService>
    {
        readonly Service s;
        public NoChecklistPageTests(NoChecklistService s) { this.s = s; }

        [Fact]
        public void ChecklistPageOpensEmptyWhenTheContentHasNoChecklists()
        {
            var w = Ui.Login(s, "demo_cra");
            Assert.True(w.UITestNavigate("checklists"));
            // With no checklists in the content, the page has no CheckedListBox, and Ui.Find
            // returns null.
            Assert.Null(Ui.Find<CheckedListBox>(w));
            w.Hide();
        }
    }
}
