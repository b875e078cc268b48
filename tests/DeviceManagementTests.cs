using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace test.Tests
{
    /// <summary>
    /// The device management page: list, add, modify, delete, timers, import and export; and
    /// language and exit on the form below the tabs.
    /// </summary>
    public class DeviceManagementTests
    {
        /// <summary>
        /// Rebuilds the table and the list before every test, so rows and timers added by one test
        /// never reach the next.
        /// </summary>
        [SetUp]
        public void ListTwoDevices()
        {
            App.Devices("127.0.0.7", "127.0.0.8");
            App.Page(2);
        }

        static string[] Rows()
        {
            return App.Ui(() => App.Get<ListView>("listView1").Items.Cast<ListViewItem>()
                .Select(r => r.Text + " " + r.SubItems[1].Text).ToArray());
        }

        /// <summary>
        /// Selecting a row reloads these boxes from that row, so call this after Select, never
        /// before.
        /// </summary>
        static void Fill(string name, string ip, string ch1)
        {
            App.Ui(() =>
            {
                App.Get<TextBox>("textBox1").Text = name;
                App.Get<Control>("ipAddressControl3").Text = ip;
                App.Get<TextBox>("textBox20").Text = ch1;
            });
        }

        static void Select(int row)
        {
            App.Ui(() => App.Get<ListView>("listView1").Items[row].Selected = true);
        }

        [Test]
        public void Add_ListsTheDeviceWithItsTimersAndGroup()
        {
            Fill("Stage", "127.0.0.5", "Amp");
            // Timer 1's ON box; once stored it should give tstate_1 = 1 << 18 with no weekday
            // bits.
            App.Ui(() => App.Timers.chk_ton[0].Checked = true);
            App.Click("btnDevAdd");

            Assert.That(Rows(), Has.Member("Stage 127.0.0.5"));
            // The new unit also gets a real-time group, appended after the two listed ones at
            // index 2.
            Assert.AreEqual(3, App.Units.Length);
            Assert.AreEqual("127.0.0.5", App.Ui(() => App.Units[2].ip.Text));
            Assert.AreEqual(1, App.Count("select count(*) from devlist where devip='127.0.0.5' and ch1name='Amp'"));
            Assert.AreEqual(1, App.Count("select count(*) from devperiod where devip='127.0.0.5' and tstate_1=@0", 1 << 18));
        }

        [Test]
        public void Add_RefusesAnEmptyIpOrNameAndAListedIp()
        {
            // An empty IP or an empty name is refused without a dialog, so App.Click returns and
            // no row appears.
            Fill("Stage", "", "");
            App.Click("btnDevAdd");
            Fill("", "127.0.0.5", "");
            App.Click("btnDevAdd");
            Assert.AreEqual(2, Rows().Length);

            Fill("Stage", "127.0.0.8", "");
            App.Later(() => App.Click("btnDevAdd"));
            Assert.AreEqual("IP地址已经存在", App.Answer(DialogResult.OK));
            Assert.AreEqual(2, Rows().Length);
            Assert.AreEqual(2, App.Count("select count(*) from devlist"));
        }

        [Test]
        public void Select_HighlightsTheRowAndLoadsItsFields()
        {
            App.Sql("update devlist set name='Hall', ch1name='Lights' where devip='127.0.0.8'");
            App.Call("devlist_fill");
            Select(1);

            Assert.AreEqual(SystemColors.MenuHighlight, App.Ui(() => App.Get<ListView>("listView1").Items[1].BackColor));
            Assert.AreEqual("Hall", App.Ui(() => App.Get<TextBox>("textBox1").Text));
            Assert.AreEqual("127.0.0.8", App.Ui(() => App.Get<Control>("ipAddressControl3").Text));
            Assert.AreEqual("Lights", App.Ui(() => App.Get<TextBox>("textBox20").Text));
        }

        [Test]
        public void Modify_ChangesTheSelectedDeviceAndMovesItsTimers()
        {
            App.Later(() => App.Click("btnDevModify"));
            Assert.AreEqual("请先选中设备.", App.Answer(DialogResult.OK));

            Select(1);
            // Row 1 is given row 0's address; the change is refused and both rows keep their old
            // values.
            Fill("Taken", "127.0.0.7", "");
            App.Later(() => App.Click("btnDevModify"));
            Assert.AreEqual("IP地址已经存在", App.Answer(DialogResult.OK));
            Assert.AreEqual(new[] { "127.0.0.7 127.0.0.7", "127.0.0.8 127.0.0.8" }, Rows());

            // An all-zero timer row under the old address, so the test can see that it is moved,
            // not left behind.
            App.Call("pr_insert", "127.0.0.7", new Period());
            Select(0);
            Fill("Renamed", "127.0.0.6", "Amp");
            App.Ui(() => App.Timers.chk_toff[2].Checked = true);
            App.Click("btnDevModify");

            Assert.AreEqual(new[] { "Renamed 127.0.0.6", "127.0.0.8 127.0.0.8" }, Rows());
            Assert.AreEqual(0, App.Count("select count(*) from devperiod where devip='127.0.0.7'"));
            // The OFF box of timer 3 sets bit 17, so the moved row holds the page's current
            // timers, not the blank inserted ones.
            Assert.AreEqual(1, App.Count("select count(*) from devperiod where devip='127.0.0.6' and tstate_3=@0", 1 << 17));
        }

        [Test]
        public void Delete_RemovesTheDeviceInTheBoxWithItsTimers()
        {
            App.Call("pr_insert", "127.0.0.7", new Period());
            // No row is selected: deletion goes by the address in the IP box.
            App.Ui(() => App.Get<Control>("ipAddressControl3").Text = "127.0.0.7");
            App.Click("btnDevDel");

            Assert.AreEqual(new[] { "127.0.0.8 127.0.0.8" }, Rows());
            Assert.AreEqual(0, App.Count("select count(*) from devperiod where devip='127.0.0.7'"));
            Assert.AreEqual(1, App.Units.Length);
        }

        [Test]
        public void Timers_AreStoredWithTheDeviceAndShownAgainWhenSelected()
        {
            // Date and time sit on separate pickers, so below they are compared separately as date
            // and time of day.
            var on = new DateTime(2030, 5, 6, 7, 8, 9);
            App.Ui(() =>
            {
                App.Timers.chk_ton[1].Checked = true;
                App.Timers.tonDate[1].Value = on;
                App.Timers.tonTime[1].Value = on;
                App.Timers.chk_toff[7].Checked = true;
                App.Timers.toffTime[7].Value = on;
                App.Timers.chk_week[3, 0].Checked = true;
            });
            Fill("Timed", "127.0.0.5", "");
            App.Click("btnDevAdd");
            App.Call("load_period", "127.0.0.7");
            Assert.IsFalse(App.Ui(() => App.Timers.chk_ton[1].Checked));

            Select(2);
            App.Ui(() =>
            {
                Assert.IsTrue(App.Timers.chk_ton[1].Checked);
                Assert.AreEqual(on.Date, App.Timers.tonDate[1].Value.Date);
                Assert.AreEqual(on.TimeOfDay, App.Timers.tonTime[1].Value.TimeOfDay);
                Assert.IsTrue(App.Timers.chk_toff[7].Checked);
                Assert.AreEqual(on.TimeOfDay, App.Timers.toffTime[7].Value.TimeOfDay);
                Assert.IsTrue(App.Timers.chk_week[3, 0].Checked);
                Assert.IsFalse(App.Timers.chk_week[2, 0].Checked);
            });
        }

        [Test]
        public void TimerBits_FollowTheCaptionsAndTheWeekdayRows()
        {
            // An address with no timer row, so all boxes start cleared, which the zero tstate[1]
            // relies on.
            App.Call("load_period", "none");
            App.Ui(() =>
            {
                // The box captioned ON timer sets bit 18, and OFF timer bit 17.
                App.List<CheckBox>("chk_ton_list")[0].Checked = true;
                App.List<CheckBox>("chk_toff_list")[6].Checked = true;
                App.Timers.chk_week[0, 0].Checked = true;   // timer 7 ON on Sunday
                App.Timers.chk_week[1, 6].Checked = true;   // timer 7 OFF on Saturday
                App.Timers.chk_week[2, 3].Checked = true;   // timer 8 ON on Wednesday
            });
            var pr = (Period)App.Call("period_getControlValue");
            Assert.AreEqual(1 << 18, pr.tstate[0]);
            // Timer 7: OFF box bit 17, grid row 0 gives ON weekdays in bits 0 to 6 (Sunday 0), and
            // row 1 gives OFF weekdays in bits 8 to 14 (Saturday 8 + 6 = 14).
            Assert.AreEqual((1 << 17) | (1 << 0) | (1 << 14), pr.tstate[6]);
            Assert.AreEqual(1 << 3, pr.tstate[7]);
            Assert.AreEqual(0, pr.tstate[1]);

            // Bit 18 checks timer 8's ON box, bit 8 checks row 3 Sunday, and dropping bit 3 clears
            // row 2 Wednesday; timer 7 is untouched, so row 1 Saturday stays checked.
            pr.tstate[7] = (1 << 18) | (1 << 8);
            App.Call("period_SetControlValue", pr);
            App.Ui(() =>
            {
                Assert.IsTrue(App.Timers.chk_ton[7].Checked);
                Assert.IsTrue(App.Timers.chk_week[3, 0].Checked);
                Assert.IsFalse(App.Timers.chk_week[2, 3].Checked);
                Assert.IsTrue(App.Timers.chk_week[1, 6].Checked);
            });
            // Reading the controls again must give the same three arrays, so the conversion loses
            // nothing either way.
            var back = (Period)App.Call("period_getControlValue");
            Assert.AreEqual(pr.tstate, back.tstate);
            Assert.AreEqual(pr.ton, back.ton);
            Assert.AreEqual(pr.toff, back.toff);
        }

        [Test]
        public void ExportThenImport_BringsTheSavedListBack()
        {
            string file = Path.Combine(Path.GetTempPath(), "devlist-export-" + Guid.NewGuid() + ".db");
            App.Later(() => App.Click("btExport"));
            App.ChooseFile(file);
            // The file may be written after the dialog closes, so wait for it to appear.
            App.Until(() => File.Exists(file));

            // Changing the table first makes the restore visible.
            App.Devices("127.0.0.9");
            App.Later(() => App.Click("btImport"));
            App.ChooseFile(file);
            StringAssert.StartsWith("导入将清空现有数据", App.Answer(DialogResult.OK));

            // The rows are refilled after the confirmation, so wait until they match the two
            // exported devices.
            App.Until(() => Rows().SequenceEqual(new[] { "127.0.0.7 127.0.0.7", "127.0.0.8 127.0.0.8" }));
            File.Delete(file);
        }

        [Test]
        public void Language_RelabelsThePagesAndGroupsAndIsKept()
        {
            // Kept from before the switch, to show that a language change rebuilds the unit groups
            // instead of relabelling them.
            var old = App.Ui(() => App.Units.SelectMany(u => new Control[] { u.bt_on, u.bt_on.Parent }).ToArray());
            try
            {
                App.Ui(() => App.Get<ComboBox>("comboBox1").SelectedIndex = 1);
                // Setting rereads the stored settings, so this checks that the choice was saved,
                // not only held in memory.
                Assert.AreEqual("en", App.Setting("DefaultLanguage"));
                App.Ui(() =>
                {
                    Assert.AreEqual("Real-time control", App.Get<TabPage>("page2").Text);
                    Assert.AreEqual("Delay setting", App.Get<GroupBox>("groupBox1").Text);
                    Assert.AreEqual("Device IP", App.Get<ListView>("listView1").Columns[1].Text);
                    Assert.AreEqual("ON forword", App.Units[0].bt_on.Text);
                    // the groups that the rebuild replaced are disposed, with their controls
                    Assert.IsTrue(old.All(c => c.IsDisposed));
                });
            }
            finally
            {
                // Chinese is restored whatever the outcome, because the other tests compare
                // Chinese message texts.
                App.Ui(() => App.Get<ComboBox>("comboBox1").SelectedIndex = 0);
            }
            Assert.AreEqual("zh-CN", App.Setting("DefaultLanguage"));
            App.Ui(() =>
            {
                Assert.AreEqual("延时设置", App.Get<GroupBox>("groupBox1").Text);
                Assert.AreEqual("顺序打开", App.Units[0].bt_on.Text);
            });
        }

        [Test]
        public void Exit_AsksFirstAndCancelKeepsTheWindow()
        {
            App.Later(() => App.Click("button6"));
            // Answering Cancel must leave the form open for the tests that follow.
            Assert.AreEqual("确定要退出吗?", App.Answer(DialogResult.Cancel));
            Assert.IsTrue(App.Ui(() => App.Form.Visible && !App.Form.IsDisposed));
        }
    }
}
