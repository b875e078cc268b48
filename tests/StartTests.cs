/*
 * Checks what one start of Form1 leaves behind and what a second start does. The SQLite database
 * holds the devlist and devperiod tables, and the tab control shows three pages with their panels
 * in place. A second form reports that the port is in use and closes, while the first still
 * reaches its unit.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace test.Tests
{
    public class StartTests
    {
        [Test]
        public void Start_CreatesDatabaseWithBothTablesAndShowsTheThreePages()
        {
            Assert.AreEqual(2, App.Count("select count(*) from sqlite_master where type='table' and name in ('devlist', 'devperiod')"));
            var pages = App.Ui(() => App.Get<TabControl>("tc").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray());
            Assert.AreEqual(new[] { "单机设置", "实时控制", "设备管理" }, pages);
            Assert.AreSame(App.Get<TabPage>("page1"), App.Get<Panel>("panel1").Parent);
            Assert.AreSame(App.Get<TabPage>("page2"), App.Get<Panel>("pl").Parent);
            Assert.AreSame(App.Get<TabPage>("page3"), App.Get<Panel>("panel2").Parent);
        }

        [Test]
        public void SecondStart_ShowsThePortErrorAndClosesWhileTheFirstKeepsItsUnits()
        {
            using (new Stub("127.0.0.2"))
            {
                Form1 second = null;
                // Shown through App.Later so that the test can answer the error box this start
                // raises.
                App.Later(() => (second = new Form1()).Show());
                StringAssert.Contains("in use", App.Answer(DialogResult.OK));
                App.Answer(DialogResult.OK); // the exit prompt of Form1_FormClosing
                App.Until(() => second.IsDisposed);
                App.Devices("127.0.0.2");
                App.Page(1);
                App.Until(() => App.Units[0].led_net_status.ForeColor == Color.Green);
                App.Page(0);
            }
        }
    }
}
