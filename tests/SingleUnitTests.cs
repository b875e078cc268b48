using System.Linq;
using System.Net;
using System.Windows.Forms;
using NUnit.Framework;

namespace test.Tests
{
    /// <summary>
    /// The single-unit settings page against a fresh device stand-in.
    /// </summary>
    public class SingleUnitTests
    {
        const string Ip = "127.0.0.2";
        Stub unit;

        [SetUp]
        public void ListTheUnit()
        {
            unit = new Stub(Ip);
            App.Devices(Ip);
            App.Page(0);
            App.Ui(() => App.Get<Control>("ipaddr").Text = Ip);
        }

        [TearDown]
        public void StopTheUnit()
        {
            unit.Dispose();
        }

        /// <summary>
        /// Joins the on-delay boxes and then the off-delay boxes into one array; Checks builds the
        /// check boxes the same way.
        /// </summary>
        static TextBox[] Boxes()
        {
            return App.List<TextBox>("on_delay_list").Concat(App.List<TextBox>("off_delay_list")).ToArray();
        }

        static CheckBox[] Checks()
        {
            return App.List<CheckBox>("on_chklist").Concat(App.List<CheckBox>("off_chklist")).ToArray();
        }

        static void SetBoxes(string text)
        {
            App.Ui(() => { foreach (var b in Boxes()) b.Text = text; });
        }

        [Test]
        public void Read_FillsTheDelayBoxesFromTheUnit()
        {
            SetBoxes("");
            App.Ui(() => Checks()[4].Checked = true);
            App.Click("btnCheck");
            // A fresh unit stores 1 in every delay with no box checked, so the read overwrites
            // both the blanks and the stray check.
            App.Until(() => Boxes().All(b => b.Text == "1") && Checks().All(c => !c.Checked));
        }

        [Test]
        public void Save_StoresTheDelaysOnTheUnitAndReadGivesThemBack()
        {
            App.Ui(() =>
            {
                for (int i = 0; i < 18; i++)
                    Boxes()[i].Text = (i + 2).ToString();
                Boxes()[17].Text = "100";
                Checks()[0].Checked = true;
                Checks()[10].Checked = true;
            });
            App.Click("btSave");
            Assert.AreEqual("保存成功!", App.Answer(DialogResult.OK));
            // LCD ON: delay 2, box checked: 0x84; OFF CH8 capped at 63: 0x7F.
            StringAssert.Contains("delays 84-06-08", unit.State(Ip));
            StringAssert.EndsWith("-7F", unit.State(Ip));

            SetBoxes("");
            App.Ui(() => { foreach (var c in Checks()) c.Checked = false; });
            App.Click("btnCheck");
            // The read brings back the capped 63 for box 17 and the saved values elsewhere.
            App.Until(() => Boxes()[16].Text == "18" && Boxes()[17].Text == "63");
            App.Ui(() =>
            {
                Assert.AreEqual("2", Boxes()[0].Text);
                Assert.AreEqual("12", Boxes()[10].Text);
                Assert.IsTrue(Checks()[0].Checked && Checks()[10].Checked);
                Assert.IsFalse(Checks()[1].Checked);
            });
        }

        [Test]
        public void Save_RefusesABoxThatIsNotANumber()
        {
            SetBoxes("1");
            App.Ui(() => Boxes()[12].Text = "x");
            App.Later(() => App.Click("btSave"));
            // The non-number makes Save show a message naming FormatException instead of writing
            // anything.
            StringAssert.Contains("FormatException", App.Answer(DialogResult.OK));
            App.Click("btnCheck");
            // After the read, the unit's log holds exactly one line, the read frame, so the
            // refused save sent nothing.
            App.Until(() => unit.Of(Ip).Length == 1);
            StringAssert.Contains("55-00-A7", unit.Of(Ip)[0]);
        }

        [Test]
        public void Default_SetsEveryDelayToOne()
        {
            SetBoxes("9");
            App.Click("button3");
            Assert.IsTrue(App.Ui(() => Boxes().All(b => b.Text == "1")));
        }

        [Test]
        public void Cascade_TurnsOnWithTheStartPositionAndOff()
        {
            var chk = App.Get<CheckBox>("chkJilian");
            var pos = App.Get<ComboBox>("cbJilianStartPos");
            App.Click(chk);
            // The start-position box is usable only while cascade is on, and changing it sends
            // cascade on with the chosen index.
            Assert.IsTrue(App.Ui(() => pos.Enabled));
            App.Ui(() => pos.SelectedIndex = 2);
            App.Until(() => unit.State(Ip).Contains("cascade on pos 2"));

            App.Click(chk);
            Assert.IsFalse(App.Ui(() => pos.Enabled));
            App.Until(() => unit.State(Ip).Contains("cascade off"));
        }

        [Test]
        public void OnOff_RunsTheSequenceOnThenOff()
        {
            App.Click("button5");
            App.Until(() => unit.State(Ip).Contains("seq on"));
            // button5 toggles: the first click runs the sequence on and the second runs it off.
            App.Click("button5");
            App.Until(() => unit.State(Ip).Contains("seq off"));
        }

        [Test]
        public void Address_IsKeptForTheNextStart()
        {
            App.Ui(() => App.Get<Control>("ipaddr").Text = "127.0.0.3");
            // Editing ipaddr stores the address in the Ipaddr setting at once.
            Assert.AreEqual("127.0.0.3", App.Setting("Ipaddr"));
        }

        /// <summary>
        /// RcvDeal joins a frame split over two datagrams and drops one whose XOR is wrong.
        /// </summary>
        [Test]
        public void Receive_JoinsSplitFramesAndDropsBadOnes()
        {
            var from = new IPEndPoint(IPAddress.Parse(Ip), 6000);
            // status 57 00 B0 LCD LED MASK X: CH1 and CH3 on, nothing masked
            Receive(from, 0x57, 0x00, 0xB0);
            // The frame is acted on only once these remaining bytes arrive. B5 matches B0 XOR 00
            // XOR 05 XOR 00, and an LED value of 05 is binary 101, which is CH1 and CH3.
            Receive(from, 0x00, 0x05, 0x00, 0xB5);
            App.Ui(() =>
            {
                Assert.AreEqual(System.Drawing.Color.Red, App.Units[0].led_ch[2].ForeColor);
                Assert.AreEqual("OFF", App.Units[0].bt_ch[0].Text);
                Assert.IsTrue(App.Units[0].bt_ch[0].Enabled);
            });

            // The check byte 00 differs from B0 XOR FF = 4F, so the frame is dropped and CH1 stays
            // red.
            Receive(from, 0x57, 0x00, 0xB0, 0x00, 0x00, 0xFF, 0x00);
            Assert.AreEqual(System.Drawing.Color.Red, App.Ui(() => App.Units[0].led_ch[0].ForeColor));
            // With the matching 4F the frame is applied: CH1 goes gray, and MASK FF masks every
            // channel and disables its button.
            Receive(from, 0x57, 0x00, 0xB0, 0x00, 0x00, 0xFF, 0x4F);
            App.Ui(() =>
            {
                Assert.AreEqual(System.Drawing.Color.Gray, App.Units[0].led_ch[0].ForeColor);
                Assert.IsFalse(App.Units[0].bt_ch[0].Enabled);
                Assert.IsTrue(App.Units[0].chk_mask_all.Checked);
            });
        }

        /// <summary>
        /// Invokes the private RcvDeal on the form by reflection, passing the sender and the bytes
        /// as if they had been received.
        /// </summary>
        static void Receive(IPEndPoint from, params byte[] data)
        {
            typeof(Form1).GetMethod("RcvDeal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(App.Form, new object[] { from, data });
        }
    }
}
