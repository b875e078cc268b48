/*
 * Sets up the main window: it maps designer controls into timer tables and lists, applies English
 * or Chinese captions, creates and reads the SQLite device database, and handles the
 * device-management and control buttons. Form1_Load sets the order the rest depends on: the UDP
 * receiver comes first and a failure there closes the form, then the control tables, captions and
 * tab layout, then db_init and devlist_fill. Adding, modifying and deleting a device each write
 * devlist in their own short connection, then call rd(), then a pr_ routine for the timer data,
 * then devlist_fill to rebuild listView1 from the table. lang_flag picks the language for captions
 * and message boxes, and tab_index records the open tab so handlers know when to give focus back
 * to pl.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Data.SQLite;
using constval;

namespace test
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Index i is timer i+1, matching the labels Timer 1 to Timer 8. The designer numbers do
        /// not follow position, so this table is the only record of which control belongs to which
        /// timer and day. chk_ton and chk_toff hold the same boxes as chk_ton_list and
        /// chk_toff_list in control_list_add, so a box captioned ON timer sets the ON bit.
        /// </summary>
        private void fill_periodControl()
        {
            periodControls.chk_ton[0] = checkBox19;
            periodControls.chk_ton[1] = checkBox21;
            periodControls.chk_ton[2] = checkBox23;
            periodControls.chk_ton[3] = checkBox25;
            periodControls.chk_ton[4] = checkBox27;
            periodControls.chk_ton[5] = checkBox29;
            periodControls.chk_ton[6] = checkBox31;
            periodControls.chk_ton[7] = checkBox33;

            periodControls.chk_toff[0] = checkBox20;
            periodControls.chk_toff[1] = checkBox22;
            periodControls.chk_toff[2] = checkBox24;
            periodControls.chk_toff[3] = checkBox26;
            periodControls.chk_toff[4] = checkBox28;
            periodControls.chk_toff[5] = checkBox30;
            periodControls.chk_toff[6] = checkBox32;
            periodControls.chk_toff[7] = checkBox34;

            periodControls.tonDate[0] = dateTimePicker1;
            periodControls.tonDate[1] = dateTimePicker13;
            periodControls.tonDate[2] = dateTimePicker5;
            periodControls.tonDate[3] = dateTimePicker17;
            periodControls.tonDate[4] = dateTimePicker9;
            periodControls.tonDate[5] = dateTimePicker21;

            periodControls.tonTime[0] = dateTimePicker2;
            periodControls.tonTime[1] = dateTimePicker14;
            periodControls.tonTime[2] = dateTimePicker6;
            periodControls.tonTime[3] = dateTimePicker18;
            periodControls.tonTime[4] = dateTimePicker10;
            periodControls.tonTime[5] = dateTimePicker22;
            periodControls.tonTime[6] = dateTimePicker25;
            periodControls.tonTime[7] = dateTimePicker27;

            periodControls.toffDate[0] = dateTimePicker3;
            periodControls.toffDate[1] = dateTimePicker15;
            periodControls.toffDate[2] = dateTimePicker7;
            periodControls.toffDate[3] = dateTimePicker19;
            periodControls.toffDate[4] = dateTimePicker11;
            periodControls.toffDate[5] = dateTimePicker23;

            periodControls.toffTime[0] = dateTimePicker4;
            periodControls.toffTime[1] = dateTimePicker16;
            periodControls.toffTime[2] = dateTimePicker8;
            periodControls.toffTime[3] = dateTimePicker20;
            periodControls.toffTime[4] = dateTimePicker12;
            periodControls.toffTime[5] = dateTimePicker24;
            periodControls.toffTime[6] = dateTimePicker26;
            periodControls.toffTime[7] = dateTimePicker28;

            // chk_week has four rows of seven day boxes. In each row, column 0 takes a box
            // numbered apart from the run used for columns 1 to 6, so the index here decides the
            // meaning, not the designer number.
            periodControls.chk_week[0, 0] = checkBox43;
            periodControls.chk_week[0, 1] = checkBox37;
            periodControls.chk_week[0, 2] = checkBox38;
            periodControls.chk_week[0, 3] = checkBox39;
            periodControls.chk_week[0, 4] = checkBox40;
            periodControls.chk_week[0, 5] = checkBox41;
            periodControls.chk_week[0, 6] = checkBox42;

            periodControls.chk_week[1, 0] = checkBox50;
            periodControls.chk_week[1, 1] = checkBox44;
            periodControls.chk_week[1, 2] = checkBox45;
            periodControls.chk_week[1, 3] = checkBox46;
            periodControls.chk_week[1, 4] = checkBox47;
            periodControls.chk_week[1, 5] = checkBox48;
            periodControls.chk_week[1, 6] = checkBox49;

            periodControls.chk_week[2, 0] = checkBox63;
            periodControls.chk_week[2, 1] = checkBox51;
            periodControls.chk_week[2, 2] = checkBox53;
            periodControls.chk_week[2, 3] = checkBox55;
            periodControls.chk_week[2, 4] = checkBox57;
            periodControls.chk_week[2, 5] = checkBox59;
            periodControls.chk_week[2, 6] = checkBox61;

            periodControls.chk_week[3, 0] = checkBox64;
            periodControls.chk_week[3, 1] = checkBox52;
            periodControls.chk_week[3, 2] = checkBox54;
            periodControls.chk_week[3, 3] = checkBox56;
            periodControls.chk_week[3, 4] = checkBox58;
            periodControls.chk_week[3, 5] = checkBox60;
            periodControls.chk_week[3, 6] = checkBox62;
        }

        /// <summary>
        /// Fills the plain lists that language_load and button3_Click loop over. It must run before
        /// language_load, or those loops find empty lists and leave the captions unchanged.
        /// Form1_Load calls it once, right after fill_periodControl.
        /// </summary>
        public void control_list_add()
        {
            on_delay_list.Add(textBox2);
            on_delay_list.Add(textBox3);
            on_delay_list.Add(textBox4);
            on_delay_list.Add(textBox5);
            on_delay_list.Add(textBox6);
            on_delay_list.Add(textBox7);
            on_delay_list.Add(textBox8);
            on_delay_list.Add(textBox9);
            on_delay_list.Add(textBox10);

            // The order of the Add calls sets each control's index. The off lists are not in
            // designer-number order, so reorder them only together with any code that reads these
            // lists by index.
            off_delay_list.Add(textBox19);
            off_delay_list.Add(textBox18);
            off_delay_list.Add(textBox16);
            off_delay_list.Add(textBox14);
            off_delay_list.Add(textBox12);
            off_delay_list.Add(textBox17);
            off_delay_list.Add(textBox15);
            off_delay_list.Add(textBox13);
            off_delay_list.Add(textBox11);

            on_chklist.Add(checkBox1);
            on_chklist.Add(checkBox2);
            on_chklist.Add(checkBox3);
            on_chklist.Add(checkBox4);
            on_chklist.Add(checkBox5);
            on_chklist.Add(checkBox6);
            on_chklist.Add(checkBox7);
            on_chklist.Add(checkBox8);
            on_chklist.Add(checkBox9);

            off_chklist.Add(checkBox18);
            off_chklist.Add(checkBox17);
            off_chklist.Add(checkBox15);
            off_chklist.Add(checkBox13);
            off_chklist.Add(checkBox11);
            off_chklist.Add(checkBox16);
            off_chklist.Add(checkBox14);
            off_chklist.Add(checkBox12);
            off_chklist.Add(checkBox10);

            chk_ton_list.Add(checkBox19);
            chk_ton_list.Add(checkBox21);
            chk_ton_list.Add(checkBox23);
            chk_ton_list.Add(checkBox25);
            chk_ton_list.Add(checkBox27);
            chk_ton_list.Add(checkBox29);
            chk_ton_list.Add(checkBox31);
            chk_ton_list.Add(checkBox33);

            chk_toff_list.Add(checkBox20);
            chk_toff_list.Add(checkBox22);
            chk_toff_list.Add(checkBox24);
            chk_toff_list.Add(checkBox26);
            chk_toff_list.Add(checkBox28);
            chk_toff_list.Add(checkBox30);
            chk_toff_list.Add(checkBox32);
            chk_toff_list.Add(checkBox34);
        }

        /// <summary>
        /// Rewrites every caption for the language chosen by lang_flag. Form1_Load calls it at
        /// startup, and comboBox1_SelectedIndexChanged calls it again each time the language
        /// changes.
        /// </summary>
        public void language_load()
        {
            // Only the value 1 selects English; 0 and any other value fall through to the Chinese
            // captions.
            if (lang_flag == 1)
            {
                // The columns are cleared before they are added, so repeated calls don't pile up
                // columns. Column 0 holds the name and column 1 the IP. devlist_fill and the
                // device buttons read the IP as SubItems[1], so this order must stay the same in
                // both branches.
                listView1.Columns.Clear();
                listView1.Columns.Add("Device Name", 160, HorizontalAlignment.Left);
                listView1.Columns.Add("Device IP", 90, HorizontalAlignment.Left);

                this.Text = "Network Power Sequence Management System V1.0";

                page1.Text = "Single machine settings";
                page2.Text = "Real-time control";
                page3.Text = "Device management";

                btImport.Text = "Import";
                btExport.Text = "Export";

                groupBox1.Text = "Delay setting";
                groupBox2.Text = "ON delay";
                groupBox3.Text = "OFF delay";
                // The delay boxes in on_chklist and off_chklist are captioned with the minutes
                // unit.
                foreach (CheckBox c in on_chklist)
                    c.Text = "min";

                foreach (CheckBox c in off_chklist)
                    c.Text = "min";

                button3.Text = "Default";
                btSave.Text = "Save";
                btnCheck.Text = "Read";

                groupBox4.Text = "Timer setting";
                label21.Text = "Timer 1";
                label22.Text = "Timer 2";
                label23.Text = "Timer 3";
                label24.Text = "Timer 4";
                label25.Text = "Timer 5";
                label26.Text = "Timer 6";
                label27.Text = "Timer 7";
                label28.Text = "Timer 8";

                foreach (CheckBox c in chk_ton_list)
                    c.Text = "ON Timer";
                foreach (CheckBox c in chk_toff_list)
                    c.Text = "OFF Timer";

                label32.Text = "Day";
                label40.Text = "Day";
                label41.Text = "Day";
                label42.Text = "Day";

                label33.Text = "Mon";
                label34.Text = "Tues";
                label35.Text = "Wed";
                label36.Text = "Thur";
                label37.Text = "Fri";
                label38.Text = "Sat";
                label39.Text = "Sun";

                label43.Text = "Mon";
                label44.Text = "Tues";
                label45.Text = "Wed";
                label46.Text = "Thur";
                label47.Text = "Fri";
                label48.Text = "Sat";
                label49.Text = "Sun";

                label29.Text = "Start pos";
                label30.Text = "Start pos only used for ON forward";

                button5.Text = "ON/OFF";
                button6.Text = "Exit";
                button8.Text = "Off work mode";

                label31.Text = "Language";

                groupBox7.Text = "Device list";
                groupBox6.Text = "Device para";
                label60.Text = "Device IP";
                label51.Text = "Device Name";
                label52.Text = "CH1 Name";
                label53.Text = "CH2 Name";
                label54.Text = "CH3 Name";
                label55.Text = "CH4 Name";
                label56.Text = "CH5 Name";
                label57.Text = "CH6 Name";
                label58.Text = "CH7 Name";
                label59.Text = "CH8 Name";

                btnDevModify.Text = "Modify";
                btnDevAdd.Text = "Add";
                btnDevDel.Text = "Del";

                chkJilian.Text = "connection";
                chkRealTimeJilian.Text = "connection";
            }
            else
            {
                // Same two columns, widths and order as the English branch, so SubItems[1] stays
                // the IP whichever language is active.
                listView1.Columns.Clear();
                listView1.Columns.Add("设备名称", 160, HorizontalAlignment.Left);
                listView1.Columns.Add("设备IP", 90, HorizontalAlignment.Left);

                this.Text = "网络电源时序管理系统V1.0";

                page1.Text = "单机设置";
                page2.Text = "实时控制";
                page3.Text = "设备管理";

                btImport.Text = "导入数据";
                btExport.Text = "导出数据";

                groupBox1.Text = "延时设置";
                groupBox2.Text = "开机延时";
                groupBox3.Text = "关机延时";
                foreach (CheckBox c in on_chklist)
                    c.Text = "分";

                foreach (CheckBox c in off_chklist)
                    c.Text = "分";

                button3.Text = "默认";
                btSave.Text = "保存";
                btnCheck.Text = "读取";

                groupBox4.Text = "定时设置";
                label21.Text = "定时一";
                label22.Text = "定时二";
                label23.Text = "定时三";
                label24.Text = "定时四";
                label25.Text = "定时五";
                label26.Text = "定时六";
                label27.Text = "定时七";
                label28.Text = "定时八";

                foreach (CheckBox c in chk_ton_list)
                    c.Text = "定时开机";
                foreach (CheckBox c in chk_toff_list)
                    c.Text = "定时关机";

                label32.Text = "星期";
                label40.Text = "星期";
                label41.Text = "星期";
                label42.Text = "星期";

                label33.Text = "一";
                label34.Text = "二";
                label35.Text = "三";
                label36.Text = "四";
                label37.Text = "五";
                label38.Text = "六";
                label39.Text = "日";

                label43.Text = "一";
                label44.Text = "二";
                label45.Text = "三";
                label46.Text = "四";
                label47.Text = "五";
                label48.Text = "六";
                label49.Text = "日";

                label29.Text = "起始位";
                label30.Text = "起始位只用于顺序开";

                button5.Text = "开关";
                button6.Text = "退出";
                button8.Text = "下班模式";

                label31.Text = "语言";

                groupBox7.Text = "设备列表";
                groupBox6.Text = "设备参数";
                label60.Text = "设备IP";
                label51.Text = "设备名称";
                label52.Text = "CH1名称";
                label53.Text = "CH2名称";
                label54.Text = "CH3名称";
                label55.Text = "CH4名称";
                label56.Text = "CH5名称";
                label57.Text = "CH6名称";
                label58.Text = "CH7名称";
                label59.Text = "CH8名称";

                btnDevModify.Text = "修改";
                btnDevAdd.Text = "添加";
                btnDevDel.Text = "删除";

                chkJilian.Text = "级联";
                chkRealTimeJilian.Text = "级联";
            }
        }

        /// <summary>
        /// Makes sure the database file and its two tables exist. Form1_Load calls it before
        /// devlist_fill, whose select would fail on a missing devlist table.
        /// </summary>
        public void db_init()
        {
            string sql;
            // CreateFile runs only for a missing file. An existing file, empty or not, is opened
            // as it is.
            if (!System.IO.File.Exists(db_name))
            {
                SQLiteConnection.CreateFile(db_name);
            }

            // m_dbConnection is a field, but each database method in this file replaces it inside
            // its own using block. After that block the field holds a disposed connection, so use
            // it only inside such a block.
            using (m_dbConnection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", db_name)))
            {
                m_dbConnection.Open();
                //设备列表
                sql = "select count(*) from sqlite_master where type='table' and name='devlist'";
                using (SQLiteCommand cmd1 = new SQLiteCommand(sql, m_dbConnection))
                {
                    // The sqlite_master count is 0 when the table is absent and 1 when it exists.
                    if (Convert.ToInt32(cmd1.ExecuteScalar()) == 0)
                    {
                        // The table is created only when it is absent. An existing devlist is
                        // never altered, so changing these columns does not reach databases that
                        // already exist.
                        sql = "create table devlist (name varchar(128), devip varchar(32), ch1name varchar(32), ch2name varchar(32), ch3name varchar(32), ch4name varchar(32),  ch5name varchar(32), ch6name varchar(32), ch7name varchar(32), ch8name varchar(32))";
                        using (SQLiteCommand cmd2 = new SQLiteCommand(sql, m_dbConnection))
                        {
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }

                //定时设置
                sql = "select count(*) from sqlite_master where type='table' and name='devperiod'";
                using (SQLiteCommand cmd1 = new SQLiteCommand(sql, m_dbConnection))
                {
                    if (Convert.ToInt32(cmd1.ExecuteScalar()) == 0)
                    {
                        // devperiod has devip followed by three integers per timer (tstate_n,
                        // ton_n, toff_n) for timers 1 to 8, which makes 25 columns. It is likewise
                        // created only when absent.
                        sql = "create table devperiod (devip varchar(32),tstate_1 integer, ton_1 integer, toff_1 integer,tstate_2 integer, ton_2 integer, toff_2 integer,tstate_3 integer, ton_3 integer, toff_3 integer,tstate_4 integer, ton_4 integer, toff_4 integer,tstate_5 integer, ton_5 integer, toff_5 integer,tstate_6 integer, ton_6 integer, toff_6 integer,tstate_7 integer, ton_7 integer, toff_7 integer,tstate_8 integer, ton_8 integer, toff_8 integer)";
                        using (SQLiteCommand cmd2 = new SQLiteCommand(sql, m_dbConnection))
                        {
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }
            }
            // This WaitForPendingFinalizers then Collect pair follows every database block in this
            // file and runs after the using block has disposed the connection.
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Rebuilds listView1 from every devlist row, then runs fill_panel and resets mark to -1.
        /// Every add, modify and delete ends with this call, so the list always shows the table as
        /// it stands after the write.
        /// </summary>
        public void devlist_fill()
        {
            string sql;
            using (m_dbConnection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", db_name)))
            {
                m_dbConnection.Open();

                // The query has no ORDER BY, so rows appear in whatever order SQLite returns them.
                sql = "select * from devlist";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, m_dbConnection))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // BeginUpdate holds back redrawing until EndUpdate, so the list is painted
                        // once after all rows are added. With an empty table the list simply ends
                        // up empty.
                        listView1.BeginUpdate();
                        // Clearing the items also drops any selection, so after a refresh no
                        // device is selected until code or the user picks one again.
                        listView1.Items.Clear();
                        while (reader.Read())
                        {
                            ListViewItem row = new ListViewItem();
                            row.Text = reader["name"].ToString();
                            row.SubItems.Add(reader["devip"].ToString());

                            listView1.Items.Add(row);
                        }
                        listView1.EndUpdate();
                    }
                }
            }
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // fill_panel runs after the list is rebuilt, and mark is then set to -1.
            fill_panel();
            mark = -1;
        }

        /// <summary>
        /// Parser state kept between calls: s is the state (0 waiting for a header byte, 1 inside a
        /// short frame, 2 inside a long frame), rlen counts the bytes stored in buf, and xr is the
        /// running XOR. The fields are static, so a frame split across two calls still assembles,
        /// and all Form1 instances share one parser.
        /// </summary>
        private static int s = 0;
        private static int rlen = 0;
        private static byte xr = 0;
        private static byte[] buf = new byte[22];

        /// <summary>
        /// A byte-at-a-time state machine. A header byte chooses the frame length, and the bytes
        /// that follow are stored in buf until the frame is full, then the state goes back to
        /// waiting. Bytes that arrive while waiting and match neither header are dropped.
        /// </summary>
        private static void data_parse(byte[] dat)
        {
            int i;
            int n = dat.Length;
            for (i = 0; i < n; i++)
            {
                byte bb = dat[i];
                switch (s)
                {
                    case 0:
                        // A header byte found in the middle of a frame is stored as data. Only
                        // state 0 looks for a new header.
                        if (bb == ConstVal.HEAD_SHORT)
                        { //old 短包
                            s = 1;
                            // Each new frame restarts the count and the XOR. The header byte goes
                            // into buf[0] but is never XORed into xr.
                            rlen = 0; xr = 0;
                            buf[rlen++] = bb;
                        }
                        else if (bb == ConstVal.HEAD_LONG)
                        { //new 长包
                            s = 2;
                            rlen = 0; xr = 0;
                            buf[rlen++] = bb;
                        }
                        break;
                    case 1:
                        // A short frame is 6 bytes, the header plus 5. For example, header then a,
                        // b, c, d, e takes rlen from 1 to 6, leaves xr = a^b^c^d^e, and returns s
                        // to 0.
                        if (rlen < 6)
                        {
                            buf[rlen++] = bb;
                            xr ^= bb;
                            if (rlen == 6)
                            {
                                // The completed frame stays in buf until the next header resets
                                // rlen and overwrites it.
                                s = 0;
                            }
                        }
                        break;
                    case 2:
                        // A long frame is 22 bytes, the header plus 21, which fills buf exactly;
                        // that is why buf has 22 bytes.
                        if (rlen < 22)
                        {
                            buf[rlen++] = bb;
                            xr ^= bb;
                            if (rlen == 22)
                            {
                                s = 0;
                            }
                        }
                        break;
                    // An unknown state resets the parser to waiting, and the byte that found it is
                    // dropped.
                    default:
                        s = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Startup order matters: the UDP receiver, then the control tables, captions, tab layout
        /// and database, then the timer. Each later step relies on the earlier ones.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            Util.xlog("\r\n\r\n程序启动");
            try
            {

                // The UDP receiver is created first. If it throws, the form shows the message,
                // closes and returns, so none of the setup below runs.
                myUdp = new udp.MyUdp();
                myUdp.RcvEvent += new udp.MyUdp.RcvHandler(RcvDeal);
                myUdp.beginReceive();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                this.Close();
                return;
            }

            // The relative path resolves against the process's current directory.
            this.pictureBox1.Load("./logo.png");

            // pl is created here in code, not by the designer. It goes onto page2 below and also
            // receives mouse-wheel events.
            pl = new Panel();
            this.periodControls = new PeriodControls();
            // Both mapping methods must run before language_load, which captions the controls
            // through the lists they fill.
            fill_periodControl();
            control_list_add();

            string ip = test.Properties.Settings.Default.Ipaddr;
            // An empty saved address falls back to a fixed default in the ipaddr box.
            ipaddr.Text = ip.Equals("") ? "192.168.1.100" : ip;

            // Only the exact setting "en" switches to English here. Any other value leaves
            // lang_flag as it was initialised.
            if (test.Properties.Settings.Default.DefaultLanguage.Equals("en"))
            {
                lang_flag = 1;
                comboBox1.SelectedIndex = 1;
            }

            language_load();

            this.Size = new System.Drawing.Size(786, 710);

            tc.Location = new System.Drawing.Point(2, 2);
            tc.Size = new System.Drawing.Size(766, 620);

            this.tc.Controls.Add(this.page1);
            this.tc.Controls.Add(this.page2);
            this.tc.Controls.Add(this.page3);

            // The handler is attached after the pages are added, so adding them does not run
            // tc_SelectedIndexChanged.
            this.tc.SelectedIndexChanged += new System.EventHandler(tc_SelectedIndexChanged);

            this.page1.Controls.Add(panel1);
            panel1.Visible = true;
            panel1.Location = new System.Drawing.Point(0, 0);

            this.page2.Controls.Add(pl);

            this.page3.Controls.Add(panel2);
            panel2.Visible = true;
            panel2.Location = new System.Drawing.Point(0, 0);

            tc.SelectedIndex = 0;             
             
            this.Controls.Add(this.tc);
            tc.SelectedIndex = 0;

            // db_init must come before devlist_fill, because the select in devlist_fill needs the
            // devlist table to exist.
            db_init();
            devlist_fill();

            // timer1 starts only after the controls, the panel and the device list are ready.
            timer1.Enabled = true;
            pl.MouseWheel += new MouseEventHandler(pl_MouseWheel);

            // The cascade setting is read from the saved settings. button8_Click uses dev_jilian
            // to choose between sending to one device and sending to each online device.
            dev_jilian = test.Properties.Settings.Default.DevJilian;
            chkRealTimeJilian.Checked = dev_jilian;
        }

        private void button6_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Saves the language choice at once, so the next startup's Form1_Load picks it up. It then
        /// recaptions the form and runs fill_panel again.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;

            // Index 0 is Chinese, and any other index is English.
            if (cb.SelectedIndex == 0)
            {
                test.Properties.Settings.Default.DefaultLanguage = "zh-CN";
                test.Properties.Settings.Default.Save();
                lang_flag = 0;
            }
            else
            {
                test.Properties.Settings.Default.DefaultLanguage = "en";
                test.Properties.Settings.Default.Save();
                lang_flag = 1;
            }

            language_load();
            fill_panel();
            // On the real-time tab, focus goes back to pl so its MouseWheel handler keeps
            // receiving the wheel after the combo box took focus.
            if (tab_index == 1)
                pl.Focus();
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // The target is whatever text is in ipaddr; the address is not checked here.
            myUdp.xsend(ipaddr.Text, Proto.jl_sw());
        }

        /// <summary>
        /// Off-work mode: after the user confirms, it sends Proto.close() either to the first
        /// device only (cascade) or to each device shown as online.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            DialogResult dr;
            if (lang_flag == 1)
            {
                dr = MessageBox.Show("Are you sure to leave work?", "prompt", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            }
            else
            {
                dr = MessageBox.Show("确定要下班吗?", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            }

            // On Cancel nothing is sent and only focus is restored.
            if (dr == DialogResult.OK)
            {
                off_work_mode = true;
                // The button is disabled right after confirmation, so a second click can't send
                // the close command again while it stays disabled.
                button8.Enabled = false;

                // In cascade mode only devControl[0] gets the command, with send_flag set to 1 and
                // jl_sw_flag set to 2 before sending.
                if(dev_jilian)
                {
                    devControl[0].send_flag = 1;
                    devControl[0].jl_sw_flag = 2;
                    myUdp.send(ref devControl[0],tick, Proto.close());
                }
                else
                {
                    Util.xlog("非级联下班");
                    for (int i = 0; i < devControl.Length; i++)
                    {
                        // The online test is the colour of the status LED control: only devices
                        // whose led_net_status text is green are sent the command.
                        if (devControl[i].led_net_status.ForeColor == Color.Green)
                        {
                            devControl[i].send_flag = 1;
                            myUdp.send(ref devControl[i], tick, Proto.close());
                        }
                    }
                }
            }
            else
            {
                if (tab_index == 1)
                    pl.Focus();
            }
        }
        /// <summary>
        /// Sets all nine ON and nine OFF delay boxes to "1". It only changes the text boxes;
        /// nothing is saved or sent here.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            foreach (TextBox t in on_delay_list)
            {
                t.Text = "1";
            }
            
            foreach (TextBox t in off_delay_list)
            {
                t.Text = "1";
            }
        }

        /// <summary>
        /// Records the selected tab in tab_index, which other handlers check before focusing pl.
        /// chkRealTimeJilian and button8 are shown only on tab 1.
        /// </summary>
        private void tc_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            TabControl t = (TabControl)sender;
            tab_index = t.SelectedIndex;
            if (t.SelectedIndex == 1)
            {
                chkRealTimeJilian.Visible = true;
                button8.Visible = true;
                // On entering tab 1, check_dev_state runs and then pl takes focus so wheel
                // scrolling reaches it.
                check_dev_state();
                pl.Focus();
            }
            else
            {
                chkRealTimeJilian.Visible = false;
                button8.Visible = false;
            }
        }

        /// <summary>
        /// Saves the edited fields over the selected device. The row is found by its old IP, so
        /// both the address and the names can change. The timer data is then moved with pr_modify
        /// and the list is rebuilt.
        /// </summary>
        private void btnDevModify_Click(object sender, EventArgs e)
        {
            string ip = ipAddressControl3.Text;
            string oldip;

            ListView.SelectedIndexCollection SI = listView1.SelectedIndices;
            // oldip comes from column 1 of the first selected row, not from the IP box. With no
            // row selected, the method stops after a message.
            if (SI.Count > 0)
                oldip = listView1.Items[SI[0]].SubItems[1].Text;
            else
            {
                string s = lang_flag == 0 ? "请先选中设备." : "Please select device first.";
                MessageBox.Show(s);
                return;
            }

            // ipAddressControl3 reads as "..." when all four fields are blank, so an empty address
            // only moves focus back to the box.
            if (ip.Equals("..."))
            {
                ipAddressControl3.Focus();
                return;
            }
            else
            {
                // A new address must not be one that another listed device already has.
                foreach (ListViewItem rec in listView1.Items)
                {
                    // The check is skipped completely when the IP is unchanged. For example,
                    // keeping oldip passes, while changing it to an address that another row shows
                    // is rejected.
                    if (!ip.Equals(oldip) && ip.Equals(rec.SubItems[1].Text))
                    {
                        string s = lang_flag == 0 ? "IP地址已经存在" : "IP address existed";
                        MessageBox.Show(s);
                        ipAddressControl3.Focus();
                        return;
                    }
                }

                string sql;
                using (m_dbConnection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", db_name)))
                {
                    m_dbConnection.Open();

                    // The where clause matches on oldip, so the row is updated even when its devip
                    // itself is being changed.
                    sql = "update devlist set name=@name,ch1name=@ch1,ch2name=@ch2,ch3name=@ch3,ch4name=@ch4,ch5name=@ch5,ch6name=@ch6,ch7name=@ch7,ch8name=@ch8,devip=@devip where devip=@oldip";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, m_dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@name", textBox1.Text);
                        cmd.Parameters.AddWithValue("@ch1", textBox20.Text);
                        cmd.Parameters.AddWithValue("@ch2", textBox21.Text);
                        cmd.Parameters.AddWithValue("@ch3", textBox22.Text);
                        cmd.Parameters.AddWithValue("@ch4", textBox23.Text);
                        cmd.Parameters.AddWithValue("@ch5", textBox24.Text);
                        cmd.Parameters.AddWithValue("@ch6", textBox25.Text);
                        cmd.Parameters.AddWithValue("@ch7", textBox26.Text);
                        cmd.Parameters.AddWithValue("@ch8", textBox27.Text);
                        cmd.Parameters.AddWithValue("@devip", ip);
                        cmd.Parameters.AddWithValue("@oldip", oldip);
                        cmd.ExecuteNonQuery();
                    }
                }
                GC.WaitForPendingFinalizers();
                GC.Collect();
                
                // After the devlist write, rd() runs first, then the timer values are read from
                // the controls and handed to pr_modify with both the new and the old IP.
                rd();

                Period period=period_getControlValue();
                pr_modify(ip,oldip,period);
                // Rebuilding the list clears the selection, so the next modify needs a row to be
                // selected again.
                devlist_fill();
            }
        }

        /// <summary>
        /// Adds a device from the edit fields. The IP must be filled in, the name must not be
        /// empty, and the IP must not already appear in listView1. The device row is inserted, then
        /// its timer data through pr_insert, then the list is rebuilt.
        /// </summary>
        private void btnDevAdd_Click(object sender, EventArgs e)
        {
            string ip = ipAddressControl3.Text;
            if (ip.Equals("..."))
            {
                ipAddressControl3.Focus();
                return;
            }

            string name = textBox1.Text;
            if (name.Equals(""))
            {
                textBox1.Focus();
                return;
            }
            
            // Duplicates are checked against the list, which mirrors devlist after each
            // devlist_fill. This is an exact string comparison of the addresses.
            foreach (ListViewItem rec in listView1.Items)
            {
                if (ip.Equals(rec.SubItems[1].Text))
                {
                    string s = lang_flag == 0 ? "IP地址已经存在" : "IP address existed";
                    MessageBox.Show(s);
                    ipAddressControl3.Focus();
                    return;
                }
            }

            String[] chname = new string[8];
            chname[0] = textBox20.Text;
            chname[1] = textBox21.Text;
            chname[2] = textBox22.Text;
            chname[3] = textBox23.Text;
            chname[4] = textBox24.Text;
            chname[5] = textBox25.Text;
            chname[6] = textBox26.Text;
            chname[7] = textBox27.Text;

            string sql;
            using (m_dbConnection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", db_name)))
            {
                m_dbConnection.Open();
               
                sql = "insert into devlist (name, devip, ch1name, ch2name, ch3name, ch4name, ch5name, ch6name, ch7name, ch8name) values (@name, @devip, @ch1, @ch2, @ch3, @ch4, @ch5, @ch6, @ch7, @ch8)";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, m_dbConnection))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@devip", ip);
                    // These parameter names must match @ch1 to @ch8 in sql.
                    for (int k = 0; k < 8; k++)
                        cmd.Parameters.AddWithValue("@ch" + (k + 1), chname[k]);
                    cmd.ExecuteNonQuery();
                }
            }
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // The order matches modify: rd(), then the current timer controls go to pr_insert for
            // the new IP.
            rd();

            Period period=period_getControlValue();
            pr_insert(ip,period);

            devlist_fill();
        }

        /// <summary>
        /// Deletes the device whose IP is in ipAddressControl3, not the selected row. There is no
        /// confirmation step.
        /// </summary>
        private void btnDevDel_Click(object sender, EventArgs e)
        {
            // An empty address does nothing. An address that matches no row deletes nothing, but
            // rd, pr_del and the refresh still run.
            string ip = ipAddressControl3.Text;
            if (ip.Equals("..."))
                return;

            string sql;
            using (m_dbConnection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", db_name)))
            {
                m_dbConnection.Open();
                
                sql = "delete from devlist where devip=@devip";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, m_dbConnection))
                {
                    cmd.Parameters.AddWithValue("@devip", ip);
                    cmd.ExecuteNonQuery();
                }
            }
            GC.WaitForPendingFinalizers();
            GC.Collect();

            rd();

            // The timer data for the IP is removed after the devlist row.
            pr_del(ip);
            devlist_fill();
            // After the refresh the first remaining device is selected, if any remain.
            if (listView1.Items.Count > 0)
                listView1.Items[0].Selected = true;
        }

        /// <summary>
        /// Copies the devlist row for ip into the edit fields: the name, the IP and the eight
        /// channel names.
        /// </summary>
        private void load_name(string ip){
            string sql;
            using (m_dbConnection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", db_name)))
            {
                m_dbConnection.Open();

                sql = "select * from devlist where devip=@devip"; 
                using (SQLiteCommand cmd = new SQLiteCommand(sql, m_dbConnection))
                {
                    cmd.Parameters.AddWithValue("@devip", ip);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read. If no row matches, the fields keep
                        // their previous contents.
                        if (reader.Read())
                        {
                            textBox1.Text = reader["name"].ToString();
                            ipAddressControl3.Text = reader["devip"].ToString();
                            textBox20.Text = reader["ch1name"].ToString();
                            textBox21.Text = reader["ch2name"].ToString();
                            textBox22.Text = reader["ch3name"].ToString();
                            textBox23.Text = reader["ch4name"].ToString();
                            textBox24.Text = reader["ch5name"].ToString();
                            textBox25.Text = reader["ch6name"].ToString();
                            textBox26.Text = reader["ch7name"].ToString();
                            textBox27.Text = reader["ch8name"].ToString();
                        }
                    }
                }
            }
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        
    }
}
