/*
 * Drives the main window as different demo users against a shared Service fixture to check
 * workflow records end to end. It uses the service's API directly to seed records, post steps and
 * read back stored state. Each test logs in with Ui.Login and reaches a record as a user would:
 * Open double-clicks the record's row and Shown waits until the record tab has fully loaded.
 * Submit clicks the step button and waits for the old page to be disposed, because finishing a
 * step rebuilds the record tab, then returns the new page. The fixture is shared, so each test
 * creates its own record with Create instead of assuming a fixed key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PriteTor.Tests
{
    // Workflow records in the window: create, steps and gates, signature, cancel, versions, exports, admin.
    public class RecordTests : IClassFixture<Service>
    {
        /// <summary>
        /// The same Service instance serves every test in the class, so records created by one test
        /// are still present in the others.
        /// </summary>
        readonly Service s;
        public RecordTests(Service s) { this.s = s; }

        [Fact]
        public void NewRecordIsRefusedWithARequiredFieldEmptyThenCreatedAndOpened()
        {
            var w = Ui.Login(s, "demo_crc");
            w.UITestNavigate("workflow");
            string refusal = null;
            // The first click on 创建记录 is made with the summary left empty (the second Fill value
            // is ""), so the dialog stays open and shows a 请填写 label. The second Fill passes only
            // title and summary, so the later fields keep what the first call set.
            Ui.OnModal(() => Ui.Button(Ui.Find<GroupBox>(w, g => g.Text.StartsWith("DQ ")), "新建记录").PerformClick(), dlg =>
            {
                Fill(dlg, "第 3 例 ALT 质疑", "", "高", "2026-12-31");
                Ui.Button(dlg, "创建记录").PerformClick();
                refusal = Ui.Find<Label>(dlg, l => l.Text.StartsWith("请填写")).Text;
                Fill(dlg, "第 3 例 ALT 质疑", "eCRF 与化验单不一致");
                Ui.Button(dlg, "创建记录").PerformClick();
            });
            Assert.Contains("全部必填项", refusal);
            var tabs = Ui.Find<TabControl>(w);
            // Ui.Pump polls until the condition holds, so the assertion waits for the new record
            // tab to open and show the title.
            Assert.True(Ui.Pump(() => tabs.SelectedTab.Text.StartsWith("记录 DQ-") && Ui.HasText(tabs.SelectedTab, "第 3 例 ALT 质疑")), "record tab");
            // The tab text is 记录, a space, then the key, so Substring(3) leaves just the DQ- key.
            // The API read confirms that the summary typed on the second attempt is the one
            // stored.
            Assert.Contains("\"summary\":\"eCRF 与化验单不一致\"", Json.Write(s.Api("demo_crc").Get("/api/records/" + tabs.SelectedTab.Text.Substring(3))));
            w.Hide();
        }

        [Fact]
        public void MonitoringCycleIsCarriedToClosedPastTheRoleIndependenceAndSignatureChecks()
        {
            // SpentCode runs first, so the nonce demo_pi signs with is already consumed before the
            // window's signature is tried.
            string key = Create("demo_qa", "MON-CYCLE"), spent = SpentCode();
            var w = Ui.Login(s, "demo_cra");
            Submit(w, Fill(Open(w, key), "2026-06-01", "知情同意与 SDV"), key);
            // After the CRA's second step, the rebuilt page shows the next step, which belongs to
            // the CRC, and its role gate fails for the CRA.
            var page = Submit(w, Fill(Open(w, key), "2 份知情同意书缺日期", "主要"), key);
            Assert.True(Ui.HasText(page, "角色门未通过"), "the CRC's step is closed to the CRA");
            Ui.Button(page, "退出登录").PerformClick();
            Ui.LogIn(w, "demo_crc");
            Submit(w, Fill(Open(w, key), "已补记日期并注明原因"), key);
            // The last status-strip item is clicked before the next LogIn. This is a second route
            // to the login screen besides the page's 退出登录 button.
            Ui.Find<StatusStrip>(w).Items.Cast<ToolStripItem>().Last().PerformClick();
            Ui.LogIn(w, "demo_qa");
            page = Open(w, key);
            // demo_qa created this record, so the independent-review gate fails and no 提交并签署
            // button is offered.
            Assert.True(Ui.HasText(page, "独立复核门未通过") && !Ui.HasText(page, "提交并签署"), "the author may not close");
            Ui.Button(page, "退出登录").PerformClick();
            Ui.LogIn(w, "demo_pi");
            page = Fill(Open(w, key), "整改证据齐全");
            // The signature group's boxes are filled in control order: username, password, code,
            // reason. The code is the spent nonce, so the first submit must be refused.
            var sig = Fill(Ui.Find<GroupBox>(page, g => g.Text.Contains("电子签名")), "demo_pi", Service.DemoPassword, spent, "复核同意关闭");
            Ui.Find<CheckBox>(sig).Checked = true;
            Ui.Button(page, "提交并签署").PerformClick();
            Assert.True(Ui.Pump(() => Ui.HasText(page, "验证码无效")), "a spent code is refused");
            Ui.Button(sig, "获取验证码").PerformClick();
            Label code = null;
            // The label reads 一次性验证码： followed by the code. That prefix is seven characters, so
            // Length > 7 waits until a code has arrived, and Substring(7, 6) takes the six
            // characters after it.
            Assert.True(Ui.Pump(() => (code = Ui.Find<Label>(sig, l => l.Text.StartsWith("一次性验证码：") && l.Text.Length > 7)) != null));
            // The third text box of the signature group is the code box, the same position Fill
            // used for the spent code.
            Ui.All(sig).OfType<TextBox>().ElementAt(2).Text = code.Text.Substring(7, 6);
            page = Submit(w, page, key);
            Assert.True(Ui.HasText(page, "状态：closed") && !Ui.HasText(page, "取消记录"));
            // Row index 3 of the step list is the PI's review step. Its fourth column must start
            // with the signer and 复核确认.
            Assert.StartsWith("演示 PI（demo_pi） · 复核确认", Ui.Find<ListView>(page).Items[3].SubItems[3].Text);
            w.Hide();
        }

        [Fact]
        public void CancelIsRefusedWithoutAReasonThenDoneAndVersionsShowEachSnapshot()
        {
            string key = Create("demo_crc", "IP-RECON");
            var w = Ui.Login(s, "demo_crc");
            var page = Open(w, key);
            string refusal = null, v2 = null, item = null;
            Ui.OnModal(() => Ui.Button(page, "取消记录").PerformClick(), dlg =>
            {
                // A nested OnModal catches the message box raised by the empty reason, closes it,
                // and returns its text as the refusal.
                refusal = Ui.OnModal(() => Ui.Button(dlg, "确认取消").PerformClick(), box => box.Close());
                Ui.Find<TextBox>(dlg).Text = "清点改到下月进行";
                Ui.Button(dlg, "确认取消").PerformClick();
            });
            Assert.Contains("至少 5 个字", refusal);
            var tabs = Ui.Find<TabControl>(w);
            // Cancelling reopens the record tab, so the test waits for the selected tab to show
            // the cancelled status.
            Assert.True(Ui.Pump(() => Ui.HasText(tabs.SelectedTab, "状态：cancelled")), "reopened as cancelled");
            page = tabs.SelectedTab;
            // A cancelled record must offer no 取消记录 button.
            Assert.Null(Ui.Button(page, "取消记录"));
            Ui.OnModal(() => Ui.Button(page, "版本历史").PerformClick(), dlg =>
            {
                var list = Ui.Find<ListBox>(dlg);
                // Two versions are expected. Index 1, the later entry, is the snapshot written by
                // the cancel.
                Assert.True(Ui.Pump(() => list.Items.Count == 2));
                item = list.Items[1].ToString();
                list.SelectedIndex = 1;
                // Selecting an entry loads its snapshot. The whole text of the label containing
                // sha256： is kept, so the status and lastAction checks below read from that
                // snapshot.
                Assert.True(Ui.Pump(() => (v2 = Ui.Find<Label>(dlg, l => l.Text.Contains("sha256："))?.Text) != null));
                dlg.Close();
            });
            Assert.Contains("取消 → cancelled", item);
            Assert.Contains("状态：cancelled", v2);
            Assert.Contains("lastAction=取消", v2);
            w.Hide();
        }

        [Fact]
        public void SaeRecordShowsItsDeadlineAndExportsCsvAndDraft()
        {
            string key = Create("demo_crc", "SAE-TRACK");
            // Awareness is set two hours in the past, and the deadline is 24 hours after it. For
            // example, awareness at 10:00 gives a deadline of the next day at 10:00, in the
            // yyyy-MM-dd HH:mm form the page shows.
            var aware = DateTime.Now.AddHours(-2);
            // The exports are saved under each temp name plus .csv or .txt.
            string deadline = aware.AddHours(24).ToString("yyyy-MM-dd HH:mm"), csv = Path.GetTempFileName(), txt = Path.GetTempFileName();
            // Triage is posted through the API as demo_crc, so the PI opens a record that is
            // already past triage.
            Post("demo_crc", key, "triage", V("awarenessAt", aware.ToString("yyyy-MM-dd HH:mm"), "event", "跌倒致股骨骨折入院", "seriousness", "住院或延长住院"));
            var w = Ui.Login(s, "demo_pi");
            var page = Open(w, key);
            Assert.True(Ui.HasText(page, "24 小时时限：截止 " + deadline));
            Ui.SaveAs(() => Ui.Button(page, "导出 CSV").PerformClick(), csv + ".csv");
            Ui.SaveAs(() => Ui.Button(page, "SAE 报送稿").PerformClick(), txt + ".txt");
            string c = File.ReadAllText(csv + ".csv"), t = File.ReadAllText(txt + ".txt");
            Assert.Contains(key + ",SAE 上报与跟踪,测试记录,triaged", c);
            // The leading \r\n ensures the triage step row starts a line, with status done and
            // role crc.
            Assert.Contains("\r\ntriage,done,crc,", c);
            Assert.Contains("上报截止时间：" + deadline, t);
            // Only triage was done, so the draft's second section must still be in progress.
            Assert.Contains("【2. 研究者评估与上报】 进行中", t);
            w.Hide();
        }

        [Fact]
        public void AdminDeletesOnlyDemoRecordsAndReseedsThem()
        {
            string key = Create("demo_cra", "CAPA");
            // keys queries the API as admin on every call, so each read reflects deletions made
            // since.
            Func<List<string>> keys = () => Json.A(Json.G(Json.D(s.Api("admin").Get("/api/records")), "records")).Cast<object>().Select(r => Json.S(Json.D(r), "recordKey")).ToList();
            // A demo CAPA record is taken to be any CAPA- key other than the one just created.
            string demo = keys().First(k => k.StartsWith("CAPA-") && k != key);
            var w = Ui.Login(s, "admin");
            var page = Open(w, key);
            // OnModals answers modals in order: the confirmation gets OK, and the next one is
            // closed. seen[1] holds that second modal's text, the refusal for a non-demo record.
            var seen = Ui.OnModals(() => Ui.Button(page, "删除").PerformClick(), box => Ui.Button(box, "OK").PerformClick(), box => box.Close());
            Assert.Contains("仅演示记录可删除", seen[1]);
            page = Open(w, demo);
            Ui.OnModal(() => Ui.Button(page, "删除").PerformClick(), box => Ui.Button(box, "OK").PerformClick());
            // A deleted record's tab is closed, which detaches it from its parent.
            Assert.True(Ui.Pump(() => page.Parent == null), "tab closed");
            Assert.DoesNotContain(demo, keys());
            Assert.Contains(key, keys());
            var tabs = Ui.Find<TabControl>(w);
            // Tab index 1 holds the reseed button. The reseed is confirmed once a grid row's third
            // column shows a known demo title.
            tabs.SelectedIndex = 1;
            Ui.Button(tabs.TabPages[1], "重新生成演示记录").PerformClick();
            Assert.True(Ui.Pump(() => Ui.Find<DataGridView>(tabs).Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[2].Value == "访视超窗反复发生")));
            w.Hide();
        }

        // The user's way: the workflow page's my-records list, a double-click on the record's row.
        static TabPage Open(MainWin w, string key)
        {
            w.UITestNavigate("workflow");
            var tabs = Ui.Find<TabControl>(w);
            var grid = Ui.Find<DataGridView>(tabs);
            // row is re-evaluated on each call because the grid may reload and replace its rows.
            Func<DataGridViewRow> row = () => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells[0].Value == key);
            Assert.True(Ui.Pump(() => row() != null), key + " listed");
            tabs.SelectedIndex = 1;
            // The true argument makes the click on column 1 of the record's row a double-click.
            Ui.ClickCell(grid, 1, row().Index, true);
            return Shown(tabs, key);
        }

        static TabPage Shown(TabControl tabs, string key)
        {
            // The tab counts as ready only when its title matches, the 版本历史 button exists and the
            // grid has rows, so callers never act on a half-built page.
            Assert.True(Ui.Pump(() => tabs.SelectedTab.Text == "记录 " + key && Ui.HasText(tabs.SelectedTab, "版本历史")
                && Ui.Find<DataGridView>(tabs).Rows.Count > 0), key + " shown");
            return tabs.SelectedTab;
        }

        static TabPage Submit(MainWin w, TabPage page, string key)
        {
            Ui.Find<Button>(page, b => b.Text.Contains("完成本步骤")).PerformClick();
            // If the page is not disposed, the failure message quotes a nonempty label whose
            // colour has red value 185.
            Assert.True(Ui.Pump(() => page.IsDisposed), "step done: " + Ui.Find<Label>(page, l => l.ForeColor.R == 185 && l.Text.Length > 0)?.Text);
            return Shown(Ui.Find<TabControl>(w), key);
        }

        // Enters values, in order, into a form's boxes (the step form's, given a record's page).
        static T Fill<T>(T root, params string[] values) where T : Control
        {
            // A record page is narrowed to its 本步骤表单 group; any other control is used as given.
            Control box = root is TabPage ? Ui.Find<GroupBox>(root, g => g.Text.StartsWith("本步骤表单")) : (Control)root;
            var ins = Ui.All(box).Where(c => c is TextBox || c is ComboBox).ToList();
            // Values go to text and combo boxes in control order. A combo gets the index of the
            // matching item, which is -1 (no selection) when the item is absent. Passing more
            // values than boxes throws.
            for (int i = 0; i < values.Length; i++)
                if (ins[i] is ComboBox) ((ComboBox)ins[i]).SelectedIndex = ((ComboBox)ins[i]).Items.IndexOf(values[i]); else ins[i].Text = values[i];
            return root;
        }

        static Dictionary<string, object> V(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Arguments alternate key and value; an odd count throws at kv[i + 1].
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        object Post(string user, string key, string code, Dictionary<string, object> values, object sign = null)
        {
            // The body always has a sign entry, which is null for unsigned steps.
            return s.Api(user).Post("/api/records/" + key + "/step", V("code", code, "values", values, "sign", sign));
        }

        string Create(string user, string type)
        {
            // Every record gets the title 测试记录, which the CSV assertion relies on.
            var values = V("title", "测试记录", "summary", "测试用", "criticality", "中", "dueDate", "2026-12-31", "subjectNo", "0042");
            return Json.S(Json.D(s.Api(user).Post("/api/records", V("type", type, "values", values))), "recordKey");
        }

        // A one-time code demo_pi has already signed with (a site-start record's authorization).
        string SpentCode()
        {
            // Two API posts move the record to its authorize step. A fresh challenge nonce is then
            // fetched and used in the signed authorize post, so the nonce returned has already
            // been spent.
            string key = Create("demo_cra", "SIV-READY");
            Post("demo_cra", key, "prepare", V("docsReady", "齐全"));
            Post("demo_cra", key, "train", V("trainDate", "2026-05-01", "attendees", "全体研究人员"));
            string nonce = Json.S(Json.D(s.Api("demo_pi").Post("/api/auth/challenge", V())), "nonce");
            Post("demo_pi", key, "authorize", V(), V("username", "demo_pi", "password", Service.DemoPassword, "nonce", nonce, "reason", "同意启动", "agreed", true));
            return nonce;
        }
    }
}
