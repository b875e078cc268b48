using System.Drawing;
using System.Windows.Forms;

namespace test
{
    /// <summary>
    /// The controls of one unit's group on the real-time page and the state of its link.
    /// </summary>
    public class DevControl
    {
        public IPAddressControlLib.IPAddressControl ip;
        public Label led_net_status;
        public Label led_lcd;
        public Label[] led_ch = new Label[8];
        public Button bt_on;
        public Button bt_off;
        public Button bt_lcd;
        public Button bt_all;
        public Button[] bt_ch = new Button[8];
        public CheckBox chk_mask_all;
        public CheckBox[] chk_mask_ch = new CheckBox[8];
        public CheckBox chk_lock;

        public int send_flag;
        public int tmo;
        public int jl_sw_flag;
        public int need_update;
        public int send_cnt;
        public int sw_state;
        public long tick;

        /// <summary>
        /// Bit j of led and mask is CH(j+1). A channel that is on shows a red lamp and "OFF" on its
        /// button; a masked channel has its M box checked and its button disabled.
        /// </summary>
        public void update_led(int led, int mask)
        {
            for (int j = 0; j < 8; j++)
            {
                bool on = (led & (1 << j)) != 0;
                bool masked = (mask & (1 << j)) != 0;
                led_ch[j].ForeColor = on ? Color.Red : Color.Gray;
                bt_ch[j].Text = on ? "OFF" : "ON";
                chk_mask_ch[j].Checked = masked;
                bt_ch[j].Enabled = !masked;
            }
            chk_mask_all.Checked = (mask & 0xff) == 0xff;
        }
    }
}
