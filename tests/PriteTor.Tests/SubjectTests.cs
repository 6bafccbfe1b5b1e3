/*
 * Exercises the subjects page of the main window as demo users and checks stored results through
 * the API. Grids are found by the header of their first column and are looked up again on every
 * read, because the page replaces them when it reloads. While a grid is being replaced, Col
 * returns an empty array instead of failing. Open logs in and waits for the registry, Select opens
 * a subject's detail, and Dialog and Register answer the modal forms the page raises. The fixture
 * is shared, so each test works on its own subject numbers or reads the starting counts first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PriteTor.Tests
{
    // 受试者管理 through the window, as a CRA and as a CRC: registry, status, visits, eCRF, calendar, funnel.
    public class SubjectTests : IClassFixture<Service>
    {
        /// <summary>
        /// One Service is shared by all tests here, so registrations and status changes persist
        /// between them.
        /// </summary>
        readonly Service s;
        public SubjectTests(Service s) { this.s = s; }

        MainWin Open(string user)
        {
            var w = Ui.Login(s, user);
            w.UITestNavigate("subjects");
            // Waits until the 编号 registry has at least one row.
            Assert.True(Ui.Pump(() => Col(w, "编号", 0).Length > 0), "registry loaded");
            return w;
        }

        static DataGridView Grid(Control w, string firstColumn)
        {
            // Returns null when no grid has that first header, for example while the page reloads.
            return Ui.Find<DataGridView>(w, g => g.Columns[0].HeaderText == firstColumn);
        }

        // The texts of column c of the grid whose first column is named firstColumn (none while it reloads).
        static string[] Col(Control w, string firstColumn, int c)
        {
            var g = Grid(w, firstColumn);
            // Convert.ToString turns a null cell into an empty string.
            return g == null ? new string[0] : g.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[c].Value)).ToArray();
        }

        static string Cell(MainWin w, string no, int c)
        {
            // Finds the subject's row through column 0 and reads column c of the same row. Returns
            // null if the subject is not listed.
            int i = Array.IndexOf(Col(w, "编号", 0), no);
            return i < 0 ? null : Col(w, "编号", c)[i];
        }

        // A click (or double-click) on a grid row, raised as the grid raises it.

        static void Select(MainWin w, string no)
        {
            // Clicks column 0 of the subject's row. The detail is ready when 受试者 {no} · appears
            // and a grid headed 访视 exists.
            Ui.ClickCell(Grid(w, "编号"), 0, Array.IndexOf(Col(w, "编号", 0), no));
            Assert.True(Ui.Pump(() => Ui.HasText(w, "受试者 " + no + " ·") && Grid(w, "访视") != null), "detail of " + no);
        }

        // Answers the dialog trigger opens, then closes it.
        static void Dialog(Action trigger, Action<Form> act)
        {
            // The dialog is closed only if act left it open, so an act that already closed it is
            // not closed twice.
            Ui.OnModal(trigger, f => { act(f); if (f.Visible) f.Close(); });
        }

        static string Error(Form dlg)
        {
            // The error message is the text of the dialog's last Firebrick label.
            return Ui.All(dlg).OfType<Label>().Last(l => l.ForeColor == System.Drawing.Color.Firebrick).Text;
        }

        // Registers no with the initial status item, after trying refusedNos; returns their refusals.
        static string[] Register(MainWin w, string no, int status, params string[] refusedNos)
        {
            var refusals = new List<string>();
            Dialog(() => Ui.Button(w, "登记受试者").PerformClick(), dlg =>
            {
                foreach (var x in refusedNos)
                {
                    Ui.Find<TextBox>(dlg).Text = x;
                    Ui.Button(dlg, "登记").PerformClick();
                    // Waits for a nonempty error that has not been collected yet, so two refusals
                    // in a row are told apart. Pump's result is not checked, and the current error
                    // is recorded either way.
                    Ui.Pump(() => Error(dlg) != "" && !refusals.Contains(Error(dlg)));
                    refusals.Add(Error(dlg));
                }
                Ui.Find<TextBox>(dlg).Text = no;
                // status is an index into the dialog's initial-status combo box.
                Ui.Find<ComboBox>(dlg).SelectedIndex = status;
                Ui.Button(dlg, "登记").PerformClick();
                // A successful registration closes the dialog.
                Ui.Pump(() => !dlg.Visible);
            });
            Assert.True(Ui.Pump(() => Cell(w, no, 0) == no), "registered " + no);
            return refusals.ToArray();
        }

        IDictionary<string, object>[] Visits(string no)
        {
            // Reads the subject's visits through the API as demo_qa, each one as a dictionary.
            return Json.A(Json.G(Json.D(s.Api("demo_qa").Get("/api/subjects/" + no)), "visits")).Cast<object>().Select(Json.D).ToArray();
        }

        [Fact]
        public void RegisteringRefusesABadOrTakenNumberThenListsTheSubject()
        {
            var w = Open("demo_cra");
            // 12 has only two digits and 1001 already exists, so the refusals arrive in that
            // order: the format rule first, then the duplicate.
            var refusals = Register(w, "2101", 0, "12", "1001");
            Assert.Contains("3–6 位数字", refusals[0]);
            Assert.Contains("1001 已存在", refusals[1]);
            Assert.Equal("筛选", Cell(w, "2101", 2));
            w.Hide();
        }

        [Fact]
        public void SearchAndStatusFilterNarrowTheRegistryAndARowOpensItsDetail()
        {
            var w = Open("demo_crc");
            Ui.Find<TextBox>(w).Text = "演示中心 B";
            // Searching by site text must leave only that site in column 1.
            Assert.True(Ui.Pump(() => Col(w, "编号", 1).Length > 0 && Col(w, "编号", 1).All(x => x == "演示中心 B")), "searched by site");
            Ui.Find<ComboBox>(w).SelectedIndex = 6;
            // The status filter at index 6, together with the search, must leave exactly 1007 and
            // 1010.
            Assert.True(Ui.Pump(() => Col(w, "编号", 0).SequenceEqual(new[] { "1007", "1010" })), "screen failures of site B");
            Select(w, "1010");
            Assert.True(Ui.HasText(w, "状态：筛选失败"));
            w.Hide();
        }

        [Fact]
        public void WithdrawalIsRefusedWithoutAReasonThenSaved()
        {
            var w = Open("demo_crc");
            Select(w, "1003");
            string refusal = null;
            Dialog(() => Ui.Button(w, "变更状态").PerformClick(), dlg =>
            {
                // Status item 4 is chosen with the reason box empty, so the first save is refused.
                // The second save supplies a reason.
                Ui.Find<ComboBox>(dlg).SelectedIndex = 4;
                Ui.Button(dlg, "保存").PerformClick();
                refusal = Error(dlg);
                Ui.Find<TextBox>(dlg).Text = "受试者撤回知情同意";
                Ui.Button(dlg, "保存").PerformClick();
                Ui.Pump(() => !dlg.Visible);
            });
            Assert.Contains("必须写明原因", refusal);
            Assert.True(Ui.Pump(() => Ui.HasText(w, "状态：已退出") && Cell(w, "1003", 2) == "已退出"), "new status shown");
            Assert.Equal("withdrawn", Json.S(Json.D(s.Api("demo_cra").Get("/api/subjects/1003")), "status"));
            w.Hide();
        }

        [Fact]
        public void AVisitIsAddedWithItsForm()
        {
            var w = Open("demo_cra");
            Select(w, "1011");
            Dialog(() => Ui.Button(w, "登记访视").PerformClick(), dlg =>
            {
                // The form list loads asynchronously, so the test waits until more than one item
                // is present before picking item 1.
                Ui.Pump(() => Ui.Find<ComboBox>(dlg).Items.Count > 1);
                Ui.Find<TextBox>(dlg).Text = "V9 加访";
                Ui.Find<ComboBox>(dlg).SelectedIndex = 1;
                Ui.Button(dlg, "登记").PerformClick();
                Ui.Pump(() => !dlg.Visible);
            });
            // Registry column 5 must read 1/3 once the visit is added. The API must show that the
            // last visit carries formId dosing.
            Assert.True(Ui.Pump(() => Col(w, "访视", 0).Contains("V9 加访") && Cell(w, "1011", 5) == "1/3"), "visit in the plan and counted");
            Assert.Equal("dosing", Json.S(Visits("1011").Last(), "formId"));
            w.Hide();
        }

        [Fact]
        public void EcrfIsRefusedWithEveryProblemAndNothingStoredThenAccepted()
        {
            var w = Open("demo_crc");
            Select(w, "1004");
            // Column 5 of the visit grid shows — before any form data is entered.
            Assert.Equal("—", Col(w, "访视", 5)[0]);
            string refusal = null, stored = null;
            Dialog(() => Ui.ClickCell(Grid(w, "访视"), 0, 0, true), dlg =>
            {
                Ui.Pump(() => Ui.Button(dlg, "保存") != null);
                var boxes = Ui.All(dlg).OfType<TextBox>().ToArray();
                // Four values fail four checks at once: 130 above 120 breaks the diastolic rule,
                // abc is not a number, 50 is out of range, and the adverse-event combo is still
                // empty.
                boxes[0].Text = "120"; boxes[1].Text = "130"; boxes[2].Text = "abc"; boxes[3].Text = "50";
                Ui.Button(dlg, "保存").PerformClick();
                Ui.Pump(() => Error(dlg) != "");
                refusal = Error(dlg);
                // Read while the dialog is still open, right after the refused save, so it shows
                // that nothing was stored.
                stored = Json.S(Visits("1004")[0], "status");
                boxes[1].Text = "80"; boxes[2].Text = "72"; boxes[3].Text = "36.5";
                // Choosing 否 answers the required adverse-event question.
                Ui.Find<ComboBox>(dlg).SelectedItem = "否";
                Ui.Button(dlg, "保存").PerformClick();
                Ui.Pump(() => !dlg.Visible);
            });
            Assert.Contains("共 4 处问题", refusal);
            foreach (var m in new[] { "「心率（次/分）」应为数字", "「体温（℃）」超出范围", "「自上次访视以来是否发生不良事件」为必填项", "舒张压必须低于收缩压" })
                Assert.Contains(m, refusal);
            Assert.Equal("planned", stored);
            Assert.True(Ui.Pump(() => Col(w, "访视", 4).FirstOrDefault() == "已完成" && Col(w, "访视", 6)[0] == "demo_crc" && Col(w, "访视", 5)[0] == "已录入"), "visit done");
            w.Hide();
        }

        [Fact]
        public void CalendarWarnsOfAnOverdueVisitAndExportsItAsIcs()
        {
            var w = Open("demo_cra");
            Ui.Find<TabControl>(w).SelectedIndex = 1;
            // Tab index 1 lists upcoming visits; column 4 holds the visit name.
            Assert.True(Ui.Pump(() => Col(w, "计划日期", 4).Contains("V4 第 4 次访视")), "upcoming visits");
            int i = Array.IndexOf(Col(w, "计划日期", 4), "V4 第 4 次访视");
            // On the same row, column 2 must be subject 1001 and column 1 must read 逾期 6 天.
            Assert.Equal(new[] { "1001", "逾期 6 天" }, new[] { Col(w, "计划日期", 2)[i], Col(w, "计划日期", 1)[i] });
            Assert.True(Ui.HasText(w, "个访视已逾期"));
            var path = Path.Combine(s.Data, "visits.ics");
            Ui.SaveAs(() => Ui.Button(w, "导出日历").PerformClick(), path);
            // iCalendar folds long lines with CRLF followed by a space. Removing that sequence
            // unfolds them before matching.
            var ics = File.ReadAllText(path).Replace("\r\n ", "");
            Assert.StartsWith("BEGIN:VCALENDAR\r\n", ics);
            // The all-day start date is six days before today, in yyyyMMdd form, matching 逾期 6 天.
            Assert.Contains("DTSTART;VALUE=DATE:" + DateTime.Today.AddDays(-6).ToString("yyyyMMdd") + "\r\n", ics);
            Assert.Contains("SUMMARY:【已逾期】受试者 1001 · V4 第 4 次访视\r\n", ics);
            w.Hide();
        }

        [Fact]
        public void FunnelCountsTheNewlyEnrolledSubject()
        {
            // The stats are read before registering, so the expected counts build on whatever
            // earlier tests left.
            var before = Json.D(Json.G(Json.D(s.Api("demo_qa").Get("/api/subjects")), "stats"));
            var w = Open("demo_crc");
            // Status index 1 is expected to count the new subject as both screened and enrolled.
            Register(w, "2201", 1);
            w.UITestNavigate("subjects");
            Ui.Find<TabControl>(w).SelectedIndex = 2;
            Assert.True(Ui.Pump(() => Col(w, "阶段", 1).Length == 5), "funnel stages");
            long n = Json.I(before, "screened") + 1, enrolled = Json.I(before, "enrolled") + 1;
            Assert.Equal(new[] { n + "", enrolled + "" }, new[] { Col(w, "阶段", 1)[0], Col(w, "阶段", 1)[2] });
            // For example, 40 screened and 10 enrolled before gives n 41 and enrolled 11. The
            // third stage then reads 11 and 26.8% (1100 / 41 rounded to one place), and the first
            // reads 41 and 100%.
            Assert.Equal(new[] { "100%", Math.Round(enrolled * 100.0 / n, 1) + "%" }, new[] { Col(w, "阶段", 2)[0], Col(w, "阶段", 2)[2] });
            Assert.True(Ui.HasText(w, "合计受试者 " + n + " 例　入组 " + enrolled + " 例"));
            // The chart holds one data point for each of the five stages.
            Assert.Equal(5, Ui.Find<FunnelChart>(w).Data.Count);
            w.Hide();
        }
    }
}
