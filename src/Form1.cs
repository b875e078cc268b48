/*
 * Builds a Windows Forms control panel for networked devices that each have an LCD output and
 * eight numbered channels. fill_panel reads the device rows from listView1, looks up each device's
 * channel names in a local SQLite table by IP, and stacks one GroupBox of buttons, mask boxes and
 * dot-shaped status labels per device in the scrolling panel pl. fill_panel also records each
 * group's controls in the devControl array, with one entry per listView1 row. The click handlers
 * grp_bt_clicked and grp_chk_Click find their device in that array by the IP shown in the group,
 * update captions and colours locally, and send a Proto command through myUdp. fill_panel must
 * therefore run, and pl and myUdp must be set, before any group click is handled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using udp;

namespace test
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Reassigned inside a using block for every device in fill_panel, so after that loop it
        /// refers to the last, already disposed connection.
        /// </summary>
        SQLiteConnection m_dbConnection = null;
        
        /// <summary>
        /// Relative file name, so the SQLite database is opened relative to the process's current
        /// directory.
        /// </summary>
        private string db_name = "devlist.db";

        /// <summary>
        /// In fill_panel, 0 selects Chinese captions and any other value selects English captions
        /// for the mask label, the All box and the sequence buttons.
        /// </summary>
        private int lang_flag = 0;

        private int tab_index = 0;

        private ComboBox comboBox1;
        private Button button6;
        private Label label31;
        private TabPage tabPage3;
        private TabPage tabPage2;
        private TabPage tabPage1;
        private Panel panel1;
        private Label label1;
        private IPAddressControlLib.IPAddressControl ipAddressControl1;
        private TabControl tabControl1;
        private GroupBox groupBox5;
        private CheckBox chkLock;
        private Label label30;
        private Button button5;
        private Label label29;
        private GroupBox groupBox1;
        private GroupBox groupBox3;
        private CheckBox checkBox10;
        private CheckBox checkBox11;
        private CheckBox checkBox12;
        private CheckBox checkBox13;
        private CheckBox checkBox14;
        private CheckBox checkBox15;
        private Label label12;
        private Label label13;
        private Label label14;
        private Label label15;
        private CheckBox checkBox16;
        private CheckBox checkBox17;
        private Label label16;
        private Label label17;
        private TextBox textBox11;
        private TextBox textBox12;
        private CheckBox checkBox18;
        private TextBox textBox13;
        private TextBox textBox14;
        private Label label18;
        private TextBox textBox15;
        private Label label19;
        private TextBox textBox16;
        private TextBox textBox17;
        private Label label20;
        private TextBox textBox18;
        private TextBox textBox19;
        private GroupBox groupBox2;
        private CheckBox checkBox9;
        private CheckBox checkBox5;
        private CheckBox checkBox8;
        private CheckBox checkBox4;
        private CheckBox checkBox7;
        private CheckBox checkBox3;
        private Label label11;
        private Label label7;
        private Label label10;
        private Label label6;
        private CheckBox checkBox6;
        private CheckBox checkBox2;
        private Label label9;
        private Label label5;
        private TextBox textBox10;
        private TextBox textBox6;
        private CheckBox checkBox1;
        private TextBox textBox9;
        private TextBox textBox5;
        private Label label8;
        private TextBox textBox8;
        private Label label4;
        private TextBox textBox4;
        private TextBox textBox7;
        private Label label3;
        private TextBox textBox3;
        private TextBox textBox2;
        private Button btSave;
        private Button button3;
        private Label label2;
        private IPAddressControlLib.IPAddressControl ipaddr;
        private Panel panel2;
        private Label label59;
        private Label label58;
        private Label label57;
        private Label label56;
        private Label label55;
        private Label label54;
        private Label label53;
        private Label label52;
        private Label label51;
        private TextBox textBox27;
        private TextBox textBox26;
        private TextBox textBox25;
        private TextBox textBox24;
        private TextBox textBox23;
        private TextBox textBox22;
        private TextBox textBox21;
        private TextBox textBox20;
        private TextBox textBox1;
        private IPAddressControlLib.IPAddressControl ipAddressControl3;
        private Label label60;
        private Button btnDevDel;
        private Button btnDevAdd;
        private Button btnDevModify;
        private GroupBox groupBox6;
        private GroupBox groupBox7;
        private Button button8;
        private ComboBox cbJilianStartPos;
        private CheckBox chkJilian;
        private CheckBox chkRealTimeJilian;
        private Button btnCheck;
        private System.Windows.Forms.Timer timer1;
        private Button btTest;
        private GroupBox groupBox4;
        private DateTimePicker dateTimePicker28;
        private DateTimePicker dateTimePicker27;
        private DateTimePicker dateTimePicker26;
        private DateTimePicker dateTimePicker25;
        private DateTimePicker dateTimePicker24;
        private DateTimePicker dateTimePicker22;
        private DateTimePicker dateTimePicker20;
        private DateTimePicker dateTimePicker18;
        private DateTimePicker dateTimePicker16;
        private DateTimePicker dateTimePicker14;
        private DateTimePicker dateTimePicker12;
        private DateTimePicker dateTimePicker10;
        private DateTimePicker dateTimePicker8;
        private DateTimePicker dateTimePicker6;
        private DateTimePicker dateTimePicker4;
        private DateTimePicker dateTimePicker23;
        private DateTimePicker dateTimePicker21;
        private DateTimePicker dateTimePicker19;
        private DateTimePicker dateTimePicker17;
        private DateTimePicker dateTimePicker15;
        private DateTimePicker dateTimePicker13;
        private DateTimePicker dateTimePicker2;
        private DateTimePicker dateTimePicker11;
        private DateTimePicker dateTimePicker9;
        private DateTimePicker dateTimePicker7;
        private DateTimePicker dateTimePicker5;
        private DateTimePicker dateTimePicker3;
        private DateTimePicker dateTimePicker1;
        private Label label22;
        private CheckBox checkBox22;
        private Label label26;
        private Label label28;
        private Label label49;
        private Label label39;
        private Label label48;
        private Label label38;
        private Label label47;
        private Label label37;
        private Label label46;
        private Label label36;
        private Label label45;
        private Label label35;
        private Label label44;
        private Label label34;
        private Label label43;
        private Label label33;
        private Label label42;
        private Label label41;
        private Label label40;
        private Label label32;
        private Label label27;
        private Label label25;
        private CheckBox checkBox34;
        private CheckBox checkBox64;
        private CheckBox checkBox30;
        private CheckBox checkBox63;
        private CheckBox checkBox50;
        private CheckBox checkBox62;
        private CheckBox checkBox43;
        private CheckBox checkBox61;
        private CheckBox checkBox49;
        private CheckBox checkBox60;
        private CheckBox checkBox42;
        private CheckBox checkBox59;
        private CheckBox checkBox48;
        private CheckBox checkBox58;
        private CheckBox checkBox41;
        private CheckBox checkBox57;
        private CheckBox checkBox47;
        private CheckBox checkBox56;
        private CheckBox checkBox40;
        private CheckBox checkBox55;
        private CheckBox checkBox46;
        private CheckBox checkBox54;
        private CheckBox checkBox39;
        private CheckBox checkBox53;
        private CheckBox checkBox45;
        private CheckBox checkBox52;
        private CheckBox checkBox38;
        private CheckBox checkBox51;
        private CheckBox checkBox44;
        private CheckBox checkBox37;
        private CheckBox checkBox32;
        private Label label24;
        private CheckBox checkBox28;
        private Label label23;
        private CheckBox checkBox26;
        private CheckBox checkBox33;
        private CheckBox checkBox29;
        private CheckBox checkBox31;
        private Label label21;
        private CheckBox checkBox27;
        private CheckBox checkBox24;
        private CheckBox checkBox25;
        private CheckBox checkBox21;
        private CheckBox checkBox23;
        private CheckBox checkBox20;
        private CheckBox checkBox19;
        private Button btExport;
        private Button btImport;
        private System.Windows.Forms.Timer timer2;
        /// <summary>
        /// fill_panel takes each row's first subitem as the device name and its second as the IP.
        /// Row order fixes both the group's vertical position and its index in devControl.
        /// </summary>
        private ListView listView1;
        private PictureBox pictureBox1;

        /// <summary>
        /// Tab captions are Chinese for single-device control, real-time control and device
        /// management.
        /// </summary>
        TabPage page1 = new TabPage("单机控制");
        TabPage page2 = new TabPage("实时控制");
        TabPage page3 = new TabPage("设备管理");
        TabControl tc = new TabControl();


        List<CheckBox> on_chklist = new List<CheckBox>();
        List<CheckBox> off_chklist = new List<CheckBox>();

        List<TextBox> on_delay_list = new List<TextBox>();
        List<TextBox> off_delay_list = new List<TextBox>();


        List<CheckBox> chk_ton_list = new List<CheckBox>();
        List<CheckBox> chk_toff_list = new List<CheckBox>();
        //----------------------------------

        DevControl[] devControl = null;

        PeriodControls periodControls = null;

        bool off_work_mode = false;

        /// <summary>
        /// When true, the group's sequence-ON and sequence-OFF buttons behave as a pair: clicking
        /// one disables it, enables the other and sets jl_sw_flag.
        /// </summary>
        bool dev_jilian = false;



        /// <summary>
        /// The scrolling host that fill_panel empties and refills, and that pl_MouseWheel scrolls.
        /// It starts null, so it must be assigned before either method runs.
        /// </summary>
        Panel pl = null;
        

        /// <summary>
        /// Every group button and mask click sends its command through this object, so it must be
        /// created before the device groups can be used.
        /// </summary>
        MyUdp myUdp = null;

        /// <summary>
        /// Passed unchanged to every myUdp.send call in this class.
        /// </summary>
        long tick = 0;

        int mark = -1;

        /// <summary>
        /// Container for designer-created components such as the two timers.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Only the designer layout is built here. The per-device groups appear when fill_panel is
        /// called.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposes every control below cParent, children before their parents. The loop runs over
        /// a copy, because a disposed control leaves its parent's collection.
        /// </summary>
        private void DisposeControls(Control cParent)
        {
            foreach (Control cChild in cParent.Controls.Cast<Control>().ToArray())
            {
                DisposeControls(cChild);
                // Every grandchild is already disposed by the recursive call, so the child's
                // collection is emptied before the child itself is disposed.
                cChild.Controls.Clear();
                cChild.Dispose();
            }
        }


        /// <summary>
        /// The mouse position, relative to the panel, is turned into a screen point by
        /// pl.PointToScreen. Scrolling happens only while that point falls inside the panel.
        /// </summary>
        void pl_MouseWheel(object sender, MouseEventArgs e)
        {
            Point _p2 = pl.PointToScreen(new Point(e.X, e.Y));

            if (pl.RectangleToScreen(pl.DisplayRectangle).Contains(_p2))
            {
                 // Wheel Delta is positive when the wheel rolls away from the user, so subtracting
                 // it scrolls up. For example, Value 300 with Delta 120 gives a new offset of 180.
                 pl.AutoScrollPosition = new Point(0, pl.VerticalScroll.Value - e.Delta);
            }
        }

        /// <summary>
        /// Rebuilds the device view from scratch: the old groups are disposed, devControl is
        /// replaced by a new array sized to listView1, and entry i is filled from row i. With an
        /// empty list, the panel stays empty and devControl becomes a zero-length array, so the
        /// click handlers find no device.
        /// </summary>
        public void fill_panel() {

            pl.Size = new Size(760, 640);
            pl.Location = new Point(2, 2);
            pl.AutoScroll = true;
            pl.VerticalScroll.Visible = true;
            // Groups from a previous call are disposed before the collection is cleared. Clearing
            // alone would leave their handles and fonts alive.
            DisposeControls(pl);

            pl.Controls.Clear();

            int c = listView1.Items.Count;

            
            GroupBox[] grp = new GroupBox[c];
            

            // Any earlier DevControl entries are dropped here. The handlers look devices up only
            // through this new array.
            devControl = new DevControl[c];

            for (int i = 0; i < grp.Length; i++)
            {
                int j = 0;
                string name = listView1.Items[i].SubItems[0].Text;
                string ip = listView1.Items[i].SubItems[1].Text;

                // The entries stay null when no database row matches the IP. Those channel labels
                // then show empty text.
                string[] chX_name = new string[8];

                // A separate connection is opened and closed for each device row.
                using (m_dbConnection = new SQLiteConnection("Data Source=" + db_name + ";Version=3;"))
                {
                    m_dbConnection.Open();
                    // The IP is bound as a parameter rather than pasted into the SQL text.
                    string strSQL = "select * from devlist where devip=@devip";
                    using (SQLiteCommand mycommand = new SQLiteCommand(strSQL, m_dbConnection))
                    {
                        mycommand.Parameters.AddWithValue("@devip", ip);
                        using (SQLiteDataReader reader = mycommand.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                chX_name[0] = reader["ch1name"].ToString();
                                chX_name[1] = reader["ch2name"].ToString();
                                chX_name[2] = reader["ch3name"].ToString();
                                chX_name[3] = reader["ch4name"].ToString();
                                chX_name[4] = reader["ch5name"].ToString();
                                chX_name[5] = reader["ch6name"].ToString();
                                chX_name[6] = reader["ch7name"].ToString();
                                chX_name[7] = reader["ch8name"].ToString();
                            }
                            // Only the first matching row supplies channel names. Any further rows
                            // with the same IP are read and ignored.
                            while (reader.Read())
                            {
                            }
                        }
                    }
                }


                GC.WaitForPendingFinalizers();
                GC.Collect();

                lock (devControl)
                {
                    devControl[i] = new DevControl();
                    grp[i] = new GroupBox();
                    grp[i].Name = "grp_" + i;
                    grp[i].Size = new System.Drawing.Size(746, 138);
                    // Groups are stacked by fixed height. For example, the third device (i = 2)
                    // sits at y = 138 × 2 = 276, and the 640-pixel panel shows about four and a
                    // half groups before AutoScroll is needed.
                    grp[i].Location = new Point(2, grp[i].Size.Height * i);
                    grp[i].BringToFront();

                    // The name "rip" is the key both handlers use to find the group's IP. The box
                    // is disabled so the shown IP, which is also the lookup value, cannot be
                    // edited.
                    IPAddressControlLib.IPAddressControl grp_ip = new IPAddressControlLib.IPAddressControl();
                    grp_ip.Name = "rip";
                    grp_ip.Enabled = false;
                    grp_ip.Text = ip;
                    grp_ip.Location = new Point(36, 38);
                    grp[i].Controls.Add(grp_ip);
                    devControl[i].ip = grp_ip;

                    // Starts red for every device. It is stored as led_net_status so other code
                    // can recolour it.
                    Label led = new Label();
                    led.Text = "●";
                    led.ForeColor = Color.Red;
                    led.Location = new Point(120, 18);
                    led.AutoSize = true;
                    led.Font = new Font("Microsoft Sans Serif", 32, FontStyle.Regular);
                    led.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    led.BackColor = System.Drawing.Color.Transparent;
                    grp[i].Controls.Add(led);
                    devControl[i].led_net_status = led;


                    Label label_ip = new Label();
                    label_ip.Text = "IP";
                    label_ip.AutoSize = true;
                    label_ip.Location = new System.Drawing.Point(6, 41);
                    grp[i].Controls.Add(label_ip);

                    Label lcd = new Label();
                    lcd.Text = "LCD";
                    lcd.AutoSize = true;
                    lcd.Location = new System.Drawing.Point(191, 45);
                    grp[i].Controls.Add(lcd);

                    Label label_name = new Label();
                    label_name.Text = name;
                    label_name.AutoSize = true;
                    label_name.Location = new System.Drawing.Point(6, 16);
                    grp[i].Controls.Add(label_name);


                    // Channel columns share a 54-pixel pitch with the CH captions, mask boxes,
                    // buttons and LEDs below. For example, channel j = 7 gets its name label at x
                    // = 232 + 378 = 610.
                    Label[] chN = new Label[8];
                    for (j = 0; j < chN.Length; j++)
                    {
                        chN[j] = new Label();
                        chN[j].AutoSize = false;
                        chN[j].Location = new System.Drawing.Point(232 + 54 * j, 100 + 17);
                        chN[j].Size = new Size(60, 13);
                        chN[j].TextAlign = ContentAlignment.MiddleCenter;
                        chN[j].Text = chX_name[j];
                        grp[i].Controls.Add(chN[j]);
                    }

                    Label labelMask = new Label();
                    labelMask.AutoSize = true;
                    labelMask.Text = lang_flag == 0 ? "屏蔽选择:" : "Mask selection";
                    labelMask.Location = new Point(6, 69);
                    grp[i].Controls.Add(labelMask);

                    Label[] label_ch = new Label[8];
                    for (j = 0; j < label_ch.Length; j++)
                    {
                        label_ch[j] = new Label();
                        label_ch[j].AutoSize = true;
                        label_ch[j].Text = "CH" + (j + 1);
                        label_ch[j].Location = new Point(245 + 54 * j, 45);
                        grp[i].Controls.Add(label_ch[j]);
                    }


                    // Checking this box masks all eight channels with one command. grp_chk_Click
                    // tells it apart from the per-channel boxes by this name.
                    CheckBox chk_mask_all = new CheckBox();
                    chk_mask_all.Name = "chk_mask_all";
                    chk_mask_all.Text = lang_flag == 0 ? "所有" : "All";
                    chk_mask_all.AutoSize = true;
                    chk_mask_all.Location = new Point(90, 68);
                    chk_mask_all.Click += grp_chk_Click;
                    grp[i].Controls.Add(chk_mask_all);
                    devControl[i].chk_mask_all = chk_mask_all;

                    // The suffix in each name is the zero-based channel index that grp_chk_Click
                    // parses back out by comparing names.
                    CheckBox[] chk_mask_ch = new CheckBox[8];
                    for (j = 0; j < chk_mask_ch.Length; j++)
                    {
                        chk_mask_ch[j] = new CheckBox();
                        chk_mask_ch[j].Name = "chk_mask_ch_" + j;
                        chk_mask_ch[j].AutoSize = true;
                        chk_mask_ch[j].Text = "M";
                        chk_mask_ch[j].Location = new Point(248 + 54 * j, 65);
                        chk_mask_ch[j].Click += grp_chk_Click;
                        grp[i].Controls.Add(chk_mask_ch[j]);
                        devControl[i].chk_mask_ch[j] = chk_mask_ch[j];
                    }

                    CheckBox chk_mask_lock = new CheckBox();
                    chk_mask_lock.Name = "chk_mask_lock";
                    chk_mask_lock.Text = "LOCK";
                    // The box is disabled, so users cannot click it. Its name matches neither
                    // branch of grp_chk_Click, so a click there would send nothing.
                    chk_mask_lock.Enabled = false;
                    chk_mask_lock.AutoSize = true;
                    chk_mask_lock.Location = new Point(677, 65);
                    chk_mask_lock.Click += grp_chk_Click;
                    grp[i].Controls.Add(chk_mask_lock);
                    devControl[i].chk_lock = chk_mask_lock;

                    // The names bt_on, bt_off, bt_lcd, bt_all and bt_ch_j are what grp_bt_clicked
                    // dispatches on, so renaming any of them changes which command a click sends.
                    Button bt_on = new Button();
                    bt_on.Name = "bt_on";
                    bt_on.Text = lang_flag == 0 ? "顺序打开" : "ON forword";
                    bt_on.Location = new System.Drawing.Point(9, 89);
                    bt_on.Size = new System.Drawing.Size(75, 23);
                    bt_on.Click += grp_bt_clicked;
                    grp[i].Controls.Add(bt_on);
                    devControl[i].bt_on = bt_on;

                    Button bt_off = new Button();
                    bt_off.Name = "bt_off";
                    bt_off.Text = lang_flag == 0 ? "逆序关闭" : "OFF backword";
                    bt_off.Location = new System.Drawing.Point(90, 89);
                    bt_off.Size = new System.Drawing.Size(90, 23);
                    bt_off.Click += grp_bt_clicked;
                    grp[i].Controls.Add(bt_off);
                    devControl[i].bt_off = bt_off;

                    // The caption doubles as state: "ON" means the next click switches the LCD on,
                    // and grp_bt_clicked flips it to "OFF".
                    Button bt_lcd = new Button();
                    bt_lcd.Name = "bt_lcd";
                    bt_lcd.Text = "ON";
                    bt_lcd.Location = new System.Drawing.Point(191, 89);
                    bt_lcd.Size = new System.Drawing.Size(36, 23);
                    bt_lcd.Click += grp_bt_clicked;
                    grp[i].Controls.Add(bt_lcd);
                    devControl[i].bt_lcd = bt_lcd;

                    // "ALL" means the next click opens everything. grp_bt_clicked then changes the
                    // caption to "CLEAR" for the reverse action.
                    Button bt_all = new Button();
                    bt_all.Name = "bt_all";
                    bt_all.Text = "ALL";
                    bt_all.Location = new System.Drawing.Point(677, 89);
                    bt_all.Size = new System.Drawing.Size(61, 23);
                    bt_all.Click += grp_bt_clicked;
                    grp[i].Controls.Add(bt_all);
                    devControl[i].bt_all = bt_all;



                    // Buttons use zero-based names, but the protocol channel sent is index + 1,
                    // because channel 0x00 is used for the LCD.
                    Button[] bt_ch = new Button[8];
                    for (j = 0; j < bt_ch.Length; j++)
                    {
                        bt_ch[j] = new Button();
                        bt_ch[j].Name = "bt_ch_" + j;
                        bt_ch[j].Text = "ON";
                        bt_ch[j].Location = new System.Drawing.Point(245 + 54 * j, 89);
                        bt_ch[j].Size = new System.Drawing.Size(36, 23);
                        bt_ch[j].Click += grp_bt_clicked;
                        grp[i].Controls.Add(bt_ch[j]);
                        devControl[i].bt_ch[j] = bt_ch[j];
                    }


                    // Gray means off and red means on. grp_bt_clicked sets this colour together
                    // with the LCD button caption.
                    Label led_lcd = new Label();
                    led_lcd.Name = "led_lcd";
                    led_lcd.Text = "●";
                    led_lcd.ForeColor = Color.Gray;
                    led_lcd.Location = new Point(181, 1);
                    led_lcd.AutoSize = true;
                    led_lcd.Font = new Font("Microsoft Sans Serif", 32, FontStyle.Regular);
                    led_lcd.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    led_lcd.BackColor = System.Drawing.Color.Transparent;
                    grp[i].Controls.Add(led_lcd);
                    devControl[i].led_lcd = led_lcd;



                    Label[] led_ch = new Label[8];
                    for (j = 0; j < led_ch.Length; j++)
                    {
                        led_ch[j] = new Label();
                        led_ch[j].Name = "led_ch_" + j;
                        led_ch[j].Text = "●";
                        led_ch[j].ForeColor = Color.Gray;
                        led_ch[j].BackColor = Color.Transparent;
                        led_ch[j].AutoSize = true;
                        led_ch[j].Location = new System.Drawing.Point(236 + 54 * j, 1);
                        led_ch[j].Font = new Font("Microsoft Sans Serif", 32, FontStyle.Regular);
                        led_ch[j].TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                        led_ch[j].SendToBack();
                        grp[i].Controls.Add(led_ch[j]);
                        devControl[i].led_ch[j] = led_ch[j];
                    }

                    // The group is attached only after all its children are added. Its position
                    // comes from the stacking rule above.
                    pl.Controls.Add(grp[i]);
                }
             }
        }

        /// <summary>
        /// Finds the clicked group's device by the IP in its "rip" box, then acts on the button
        /// name. The handler changes captions and LED colours locally and sends the matching Proto
        /// command. Captions and colours are changed without waiting for any reply.
        /// </summary>
        private void grp_bt_clicked(object sender, EventArgs e)
        {
            Button bt = sender as Button;
            GroupBox grp = bt.Parent as GroupBox;

            int index = 0;
            int dev_index = 0;

            
            // The search is not recursive, which is enough because the IP box is a direct child of
            // the group.
            Control[] c = grp.Controls.Find("rip", false);
            if (c.Length == 0) return;
            string ip = c[0].Text;
            if (devControl == null) return;

            // This is a linear scan by IP text. If two rows share an IP, the first matching entry
            // receives every command from either group.
            for (index = 0; index < devControl.Length; index++)
            {
                if (devControl[index].ip.Text.Equals(ip))
                {
                    dev_index = index;
                    break;
                }
            }
            // If nothing matched, the loop ends with index equal to the array length. Returning
            // here keeps the default dev_index of 0 from being used.
            if (index >= devControl.Length) return;


            if (bt.Name.Equals("bt_on"))
            {
                if (dev_jilian == true)
                {
                    // In this mode jl_sw_flag is 1 after an ON sequence and 2 after an OFF
                    // sequence. The clicked button is disabled, and the opposite button of the
                    // same group is re-enabled.
                    devControl[dev_index].jl_sw_flag = 1;

                    bt.Enabled = false;
                    devControl[dev_index].bt_off.Enabled = true;
                }
                // The open command is sent in both modes. dev_jilian only changes button enabling
                // and jl_sw_flag.
                myUdp.send(ref devControl[dev_index], tick, Proto.open());
            }
            else if (bt.Name.Equals("bt_off"))
            {
                
                if (dev_jilian == true)
                {
                    devControl[dev_index].jl_sw_flag = 2;
                    bt.Enabled = false;
                    devControl[dev_index].bt_on.Enabled = true;
                }
                myUdp.send(ref devControl[dev_index], tick, Proto.close());
            }
            else if (bt.Name.Equals("bt_all"))
            {
                Color _c;
                string _s;
                // For example, clicking while the caption is "ALL" sends open_all and turns all
                // eight channel buttons to "OFF" with red LEDs, and the LCD as well. Mask boxes
                // are not consulted, so masked channel buttons stay disabled but still change
                // caption.
                if (bt.Text.Equals("ALL"))
                {
                    bt.Text = "CLEAR";
                    _c = Color.Red;
                    _s = "OFF";
                    myUdp.send(ref devControl[dev_index], tick, Proto.open_all());
                }
                else
                {
                    bt.Text = "ALL";
                    _c = Color.Gray;
                    _s = "ON";
                    myUdp.send(ref devControl[dev_index], tick, Proto.close_all());
                }

                for (index = 0; index < 8; index++)
                {
                    devControl[dev_index].bt_ch[index].Text = _s;
                    devControl[dev_index].led_ch[index].ForeColor = _c;
                }

                devControl[dev_index].bt_lcd.Text = _s;
                devControl[dev_index].led_lcd.ForeColor = _c;
            }
            else if (bt.Name.Equals("bt_lcd"))
            {
                // The LCD is addressed as channel 0x00 in the open_ch and close_ch commands.
                if (bt.Text.Equals("ON"))
                {
                    bt.Text = "OFF";
                    devControl[dev_index].led_lcd.ForeColor = Color.Red;
                    myUdp.send(ref devControl[dev_index], tick, Proto.open_ch(0x00));
                }
                else
                {
                    bt.Text = "ON";
                    devControl[dev_index].led_lcd.ForeColor = Color.Gray;
                    myUdp.send(ref devControl[dev_index], tick, Proto.close_ch(0x00));
                }
            }
            else
            {
                // Parses the zero-based index from the name. For example, bt_ch_3 sends open_ch(4)
                // or close_ch(4), depending on its current caption.
                for (index = 0; index < 8; index++)
                {
                    if (bt.Name.Equals("bt_ch_" + index))
                    {
                        if (bt.Text.Equals("ON"))
                        {
                            bt.Text = "OFF";
                            devControl[dev_index].led_ch[index].ForeColor = Color.Red;
                            myUdp.send(ref devControl[dev_index], tick, Proto.open_ch((byte)(index + 1)));
                        }
                        else
                        {
                            bt.Text = "ON";
                            devControl[dev_index].led_ch[index].ForeColor = Color.Gray;
                            myUdp.send(ref devControl[dev_index], tick, Proto.close_ch((byte)(index + 1)));
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the device the same way grp_bt_clicked does, then applies a mask change. A masked
        /// channel has its button disabled, and a mask or unmask command is sent through myUdp.
        /// </summary>
        private void grp_chk_Click(object sender, EventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            GroupBox grp = chk.Parent as GroupBox;

            int index = 0;
            int dev_index = 0;

            // Writes a trace line with group name, box name and new state to the console.
            Console.WriteLine(grp.Name + " " + chk.Name + " " + chk.Checked);

            // On a Click event the CheckBox has already toggled, so this is the state the user
            // just chose.
            bool checked_flag = chk.Checked;

            Control[] c = grp.Controls.Find("rip", false);
            if (c.Length == 0) return;
            string ip = c[0].Text;

            for (index = 0; index < devControl.Length; index++)
            {
                if (devControl[index].ip.Text.Equals(ip))
                {
                    dev_index = index;
                    break;
                }
            }
            if (index >= devControl.Length) return;



            // Setting Checked from code raises CheckedChanged but not Click. The eight per-channel
            // boxes therefore follow silently, and only a single mask(0xFF) or unmask(0xFF) is
            // sent.
            if (chk.Name.Equals("chk_mask_all"))
            {
                for (index = 0; index < 8; index++)
                {
                    devControl[dev_index].bt_ch[index].Enabled = !checked_flag;
                    devControl[dev_index].chk_mask_ch[index].Checked = checked_flag;
                }
                if (checked_flag)
                {
                    myUdp.send(ref devControl[dev_index], tick, Proto.mask(0xFF));
                }
                else
                {
                    myUdp.send(ref devControl[dev_index], tick, Proto.unmask(0xFF));
                }
            }
            else
            {
                //chk_mask_ch
                for (index = 0; index < 8; index++)
                {
                    // The per-channel branch passes the zero-based index itself. For example,
                    // chk_mask_ch_2 sends mask(2) or unmask(2). chk_mask_all is left as it is.
                    if (chk.Name.Equals("chk_mask_ch_" + index))
                    {
                        devControl[dev_index].bt_ch[index].Enabled = !checked_flag;

                        if (checked_flag)
                        {
                            myUdp.send(ref devControl[dev_index], tick, Proto.mask((byte)index));
                        }
                        else
                        {
                            myUdp.send(ref devControl[dev_index], tick, Proto.unmask((byte)index));
                        }

                        break;
                    }

                }
            }
        }


        /// <summary>
        /// Reapplies localized resources for Form1, using the current UI culture, to each control
        /// keyed by its Name. The loop covers only the form's direct children, not controls nested
        /// inside them.
        /// </summary>
        void ApplyResource()
        {
            System.ComponentModel.ComponentResourceManager res =
                new System.ComponentModel.ComponentResourceManager(typeof(Form1));

            //设置所属winform界面上的各控件  

            foreach (Control c in this.Controls)
            {
                res.ApplyResources(c, c.Name);
            }
        }
    }
}
