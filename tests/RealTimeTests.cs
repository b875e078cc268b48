using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace test.Tests
{
    /// <summary>
    /// The real-time page against fresh device stand-ins for 127.0.0.2 and 127.0.0.3; 127.0.0.9 is
    /// a listed unit that does not answer.
    /// </summary>
    public class RealTimeTests
    {
        const string A = "127.0.0.2", B = "127.0.0.3", Dead = "127.0.0.9";
        Stub units;

        [SetUp]
        public void StartTheUnits()
        {
            units = new Stub(A, B);
        }

        [TearDown]
        public void StopTheUnits()
        {
            // Unchecking here stops the DevJilian setting that the cascade tests turn on from
            // carrying into the next test.
            App.Ui(() => App.Get<CheckBox>("chkRealTimeJilian").Checked = false);
            App.Page(0);
            units.Dispose();
        }

        /// <summary>
        /// Lists the units, opens page 1 and waits until every answering group is green with all
        /// channels masked; groups at the Dead address are not waited on, as they never answer.
        /// </summary>
        static void Show(params string[] ips)
        {
            App.Devices(ips);
            App.Page(1);
            // a fresh unit has all eight channels masked
            App.Until(() => App.Units.All(u => u.ip.Text == Dead || u.led_net_status.ForeColor == Color.Green && u.chk_mask_all.Checked));
        }

        static bool Lamps(int unit, Color c)
        {
            return App.Units[unit].led_ch.All(l => l.ForeColor == c);
        }

        [Test]
        public void Status_GreensAnsweringUnitsAndRedsOthersUntilTheyAnswer()
        {
            App.Devices(A, Dead);
            var led = App.Units[0].led_net_status;
            bool offUi = false;
            // The handler, hooked on the UI thread, records whether any colour change ever arrives
            // with InvokeRequired true, that is, from a thread other than the lamp's owner.
            App.Ui(() => led.ForeColorChanged += delegate { offUi |= led.InvokeRequired; });
            App.Page(1);
            App.Until(() => led.ForeColor == Color.Green && App.Units[0].chk_mask_all.Checked);
            Assert.IsFalse(offUi, "a reply changed the lamp off the UI thread");
            App.Ui(() =>
            {
                Assert.IsTrue(Lamps(0, Color.Gray));
                Assert.IsTrue(App.Units[0].chk_mask_all.Checked);
                Assert.IsFalse(App.Units[0].bt_ch.Any(b => b.Enabled));
            });
            // tmo reaching 1 marks the first unanswered poll of the dead unit, after which its
            // lamp must be red.
            App.Until(() => App.Units[1].tmo == 1);
            Assert.AreEqual(Color.Red, App.Ui(() => App.Units[1].led_net_status.ForeColor));

            using (new Stub(Dead))
                App.Until(() => App.Units[1].led_net_status.ForeColor == Color.Green, 20000);
            App.Until(() => App.Units[1].led_net_status.ForeColor == Color.Red);
        }

        [Test]
        public void Sequence_WalksOnForwardThenOffBackward()
        {
            Show(A);
            App.Click(App.Units[0].bt_on);
            // Seeing CH1 red while CH8 is still gray proves the outputs switch one at a time
            // rather than together.
            App.Until(() => App.Units[0].led_ch[0].ForeColor == Color.Red && App.Units[0].led_ch[7].ForeColor == Color.Gray);
            App.Until(() => Lamps(0, Color.Red));
            App.Click(App.Units[0].bt_off);
            // The same picture during OFF, with CH1 still red and CH8 already gray, shows that the
            // off sequence runs from CH8 back toward CH1.
            App.Until(() => App.Units[0].led_ch[0].ForeColor == Color.Red && App.Units[0].led_ch[7].ForeColor == Color.Gray);
            App.Until(() => Lamps(0, Color.Gray));
        }

        [Test]
        public void All_SwitchesEveryOutputOnThenClearOff()
        {
            Show(A, B);
            var all = App.Units[1].bt_all;
            App.Click(all);
            // Checked straight after the click, without waiting on the unit.
            Assert.AreEqual("CLEAR", App.Ui(() => all.Text));
            // B's logged state must begin with this frame and show the LCD and all eight channels
            // on.
            App.Until(() => units.State(B).StartsWith(B + " <- 55-00-A2-01") && units.State(B).Contains("LCD on CH1-8 11111111"));
            App.Click(all);
            App.Until(() => units.State(B).Contains("LCD off CH1-8 00000000"));
            Assert.AreEqual("ALL", App.Ui(() => all.Text));
            Assert.IsTrue(App.Ui(() => Lamps(1, Color.Gray)));
            // A was never clicked, so its channels stay all off.
            StringAssert.Contains("CH1-8 00000000", units.State(A));
        }

        [Test]
        public void LcdAndChannelButtons_SwitchOneOutput()
        {
            Show(A);
            App.Click(App.Units[0].chk_mask_ch[2]);
            App.Until(() => App.Units[0].bt_ch[2].Enabled);
            App.Click(App.Units[0].bt_ch[2]);
            // The channel string puts CH1 leftmost, so index 2 sets the third digit.
            App.Until(() => units.State(A).Contains("CH1-8 00100000"));
            App.Click(App.Units[0].bt_lcd);
            App.Until(() => units.State(A).Contains("LCD on CH1-8 00100000"));
            // Once the channel is on, its caption becomes OFF, the action that its next click will
            // take.
            App.Until(() => App.Units[0].led_ch[2].ForeColor == Color.Red && App.Units[0].bt_ch[2].Text == "OFF");

            App.Click(App.Units[0].bt_ch[2]);
            App.Click(App.Units[0].bt_lcd);
            App.Until(() => units.State(A).Contains("LCD off CH1-8 00000000"));
            Assert.AreEqual(Color.Gray, App.Ui(() => App.Units[0].led_lcd.ForeColor));
        }

        [Test]
        public void Masks_MaskAndUnmaskOnTheUnit()
        {
            Show(A);
            App.Click(App.Units[0].chk_mask_all);
            // Mask digits use the same CH1-first order; clearing mask-all enables every channel
            // button.
            App.Until(() => units.State(A).Contains("mask 00000000"));
            Assert.IsTrue(App.Ui(() => App.Units[0].bt_ch.All(b => b.Enabled)));

            App.Click(App.Units[0].chk_mask_ch[7]);
            // Masking index 7 sets only the last digit, CH8, and disables just that button.
            App.Until(() => units.State(A).Contains("mask 00000001"));
            Assert.IsFalse(App.Ui(() => App.Units[0].bt_ch[7].Enabled));

            App.Click(App.Units[0].chk_mask_all);
            App.Until(() => units.State(A).Contains("mask 11111111"));
            App.Until(() => App.Units[0].chk_mask_all.Checked && App.Units[0].bt_ch.All(b => !b.Enabled));
        }

        /// <summary>
        /// The chain moves to the next unit once every masked channel of the one before is on (or
        /// off), and skips a unit that does not answer. When it ends, unit 0's button is usable again.
        /// </summary>
        [Test]
        public void Cascade_RunsDownTheListAndSkipsAUnitThatDoesNotAnswer()
        {
            Show(A, Dead, B);
            App.Click(App.Get<CheckBox>("chkRealTimeJilian"));
            Assert.AreEqual(true, App.Setting("DevJilian"));
            App.Ui(() =>
            {
                Assert.IsTrue(App.Units[0].bt_on.Enabled);
                // In cascade mode only the first group can start a chain, and every later group
                // has ON and OFF disabled.
                Assert.IsFalse(App.Units.Skip(1).Any(u => u.bt_on.Enabled || u.bt_off.Enabled));
            });

            App.Click(App.Units[0].bt_on);
            App.Until(() => units.State(B).Contains("CH1-8 11111111"), 30000);
            App.Until(() => App.Units[0].bt_on.Enabled);
            var lines = units.Lines().ToList();
            // B's first command must come after A reported all eight channels on, so the chain
            // waits on each unit.
            Assert.Less(lines.FindIndex(l => l.StartsWith(A) && l.Contains("CH1-8 11111111")),
                lines.FindIndex(l => l.StartsWith(B + " <- 55-00-A1-01")));
            // A tmo of 1 shows that the dead unit was tried once and then skipped.
            Assert.AreEqual(1, App.Ui(() => App.Units[1].tmo));

            App.Click(App.Units[0].bt_off);
            App.Until(() => units.State(B).Contains("CH1-8 00000000"), 30000);
            StringAssert.Contains("CH1-8 00000000", units.State(A));
            App.Until(() => App.Units[0].bt_off.Enabled);

            // groups rebuilt while cascade is on keep their own buttons usable: ON and OFF take
            // turns within the clicked group
            App.Devices(A, B);
            // After the rebuild, ON followed by OFF on group 1 leaves ON enabled and OFF disabled,
            // so each click hands the turn to the other button.
            App.Click(App.Units[1].bt_on);
            App.Click(App.Units[1].bt_off);
            App.Ui(() => Assert.IsTrue(App.Units[1].bt_on.Enabled && !App.Units[1].bt_off.Enabled));
        }

        [Test]
        public void OffWork_ClosesTheUnitsAndGivesTheButtonBack()
        {
            Show(A, B);
            var button8 = App.Get<Button>("button8");
            foreach (int i in new[] { 0, 1 })
                App.Click(App.Units[i].bt_on);
            App.Until(() => Lamps(0, Color.Red) && Lamps(1, Color.Red));

            // Clicked through App.Later because it raises a confirmation box that App.Answer must
            // accept.
            App.Later(() => App.Click(button8));
            Assert.AreEqual("确定要下班吗?", App.Answer(DialogResult.OK));
            // The button stays disabled while the units are being closed and comes back once every
            // lamp is gray.
            App.Until(() => !button8.Enabled);
            App.Until(() => Lamps(0, Color.Gray) && Lamps(1, Color.Gray) && button8.Enabled);

            // with cascade the close chain runs from the first unit
            App.Click(App.Get<CheckBox>("chkRealTimeJilian"));
            App.Click(App.Units[0].bt_on);
            App.Until(() => Lamps(1, Color.Red), 30000);
            App.Later(() => App.Click(button8));
            App.Answer(DialogResult.OK);
            App.Until(() => Lamps(0, Color.Gray) && Lamps(1, Color.Gray) && button8.Enabled, 30000);
        }

        [Test]
        public void Timer_SwitchesTheUnitWhenItFallsDue()
        {
            Show(A);
            var pr = new Period();
            // Bit 18 plus a ton time has the same shape as the dated timer in TimerRules, here due
            // two seconds from now.
            pr.tstate[3] = 1 << 18;
            pr.ton[3] = Util.DateTime2UnixTime(DateTime.Now.AddSeconds(2));
            App.Call("pr_insert", A, pr);
            App.Until(() => units.Of(A).Any(l => l.StartsWith(A + " <- 55-00-A6-01")), 10000);
            App.Until(() => App.Units[0].need_update == 0 && Lamps(0, Color.Red));
            // The cap of six frames checks that a timer that has fallen due is not resent without
            // end.
            Assert.LessOrEqual(units.Of(A).Count(l => l.Contains("55-00-A6")), 6);
        }

        /// <summary>
        /// period_deal fires a timer within three seconds after its time, dated timers on their
        /// date and weekly ones on the days whose bit is set.
        /// </summary>
        [Test]
        public void TimerRules_FireWithinTheWindowOnTheSetDays()
        {
            // Only the dead unit is listed, so no reply can change need_update or sw_state during
            // the checks.
            App.Devices(Dead);
            DateTime now = DateTime.Now;
            // today is the current time of day carried onto 1 January 1970 and converted like any
            // other time, the form that the weekly times below use.
            long today = Util.DateTime2UnixTime(new DateTime(1970, 1, 1) + now.TimeOfDay);
            int day = (int)now.DayOfWeek;
            // fire inserts the period, resets need_update and sw_state, and runs one period_deal
            // pass. It returns the switch state that the pass chose, or -1 when nothing fired.
            Func<Period, int> fire = pr =>
            {
                App.Call("pr_insert", Dead, pr);
                App.Ui(() => { App.Units[0].need_update = 0; App.Units[0].sw_state = -1; });
                App.Call("period_deal");
                return App.Ui(() => App.Units[0].need_update == 1 ? App.Units[0].sw_state : -1);
            };

            var dated = new Period();
            dated.tstate[0] = 1 << 18;
            dated.ton[0] = Util.DateTime2UnixTime(now) - 1;
            // One second past due lies inside the three-second window, so the timer switches on,
            // giving 1.
            Assert.AreEqual(1, fire(dated));
            dated.ton[0] -= 5;
            // At six seconds past due it is outside the window, so nothing fires.
            Assert.AreEqual(-1, fire(dated));

            var weekly = new Period();
            // The weekly timer sets bit 17 plus the bit at 8 + DayOfWeek; on a Wednesday, day 3
            // gives bit 11.
            weekly.tstate[7] = (1 << 17) | (1 << (8 + day));
            weekly.toff[7] = today - 1;
            Assert.AreEqual(0, fire(weekly));
            // Only tomorrow's day bit now lies in the day range; 1 << day sets a bit below 8, so
            // today no longer counts.
            weekly.tstate[7] = (1 << 17) | (1 << (8 + (day + 1) % 7)) | (1 << day);
            Assert.AreEqual(-1, fire(weekly));
        }

        /// <summary>
        /// The wheel handler that Form1_Load hooks to the panel, turned near the panel's top.
        /// </summary>
        [Test]
        public void Wheel_ScrollsThePanelOfGroups()
        {
            Show(A, B, Dead, Dead, Dead, Dead);
            var pl = App.Get<Panel>("pl");
            // The handler is called directly with a delta of -120 at y = 20, and one notch down
            // must move the scroll value to 120.
            App.Call("pl_MouseWheel", pl, new MouseEventArgs(MouseButtons.None, 0, 20, 5, -120));
            Assert.AreEqual(120, App.Ui(() => pl.VerticalScroll.Value));
        }
    }
}
