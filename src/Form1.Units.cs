/*
 * Holds the Form1 handlers that edit per-device on/off schedules, store them in a SQLite table,
 * and drive networked switch units over UDP. Each schedule has eight slots. The controls are
 * packed into a Period object, saved by device IP, and loaded back when a row in listView1 is
 * picked. Incoming datagrams go through RcvDeal, which frames them and checks them, and then
 * PkDeal, which updates the unit and the form; timer1_Tick handles timeouts, polling, and firing
 * due schedules through period_deal. In cascade mode (dev_jilian) a switch command starts at unit
 * 0 and moves to the next unit on each status reply or timeout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Data.SQLite;
using constval;
using udp;

namespace test
{
    public partial class Form1 : Form
    {
        // functions define
        private Period period_getControlValue()
        {
            int i;
            // Builds a Period from the eight schedule rows. Bit 18 of tstate means "switch on
            // enabled" and bit 17 means "switch off enabled". Rows 0 to 5 are one-shot times and
            // rows 6 and 7 are weekly times.
            Period pr = new Period();

            for (i = 0; i < 8; i++)
            {
                if (periodControls.chk_ton[i].Checked)
                    pr.tstate[i] |= 1 << 18;
                if (periodControls.chk_toff[i].Checked)
                    pr.tstate[i] |= 1 << 17;

                if (i < 6)
                {
                    DateTime dt1 = periodControls.tonDate[i].Value;
                    DateTime dt2 = periodControls.tonTime[i].Value;

                    // The date picker supplies the day and the time picker supplies the clock
                    // time, so two controls make one instant before it is turned into Unix time.
                    DateTime dt = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt2.Hour, dt2.Minute, dt2.Second);
                    pr.ton[i] = Util.DateTime2UnixTime(dt);

                    dt1 = periodControls.toffDate[i].Value;
                    dt2 = periodControls.toffTime[i].Value;
                    dt = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt2.Hour, dt2.Minute, dt2.Second);
                    pr.toff[i] = Util.DateTime2UnixTime(dt);
                }
                else
                {
                    DateTime dt1 = periodControls.tonTime[i].Value;
                    // Weekly rows keep only the time of day, pinned to 1 January 1970. period_deal
                    // builds the current time the same way, so the two can be compared.
                    DateTime dt = new DateTime(1970, 1, 1, dt1.Hour, dt1.Minute, dt1.Second);
                    pr.ton[i] = Util.DateTime2UnixTime(dt);
                    dt1 = periodControls.toffTime[i].Value;
                    dt = new DateTime(1970, 1, 1, dt1.Hour, dt1.Minute, dt1.Second);
                    pr.toff[i] = Util.DateTime2UnixTime(dt);

                    // Each weekly row uses two rows of chk_week: row (i-6)*2 holds the on days in
                    // bits 0 to 6, and the next row holds the off days in bits 8 to 14. For
                    // example, i = 7 reads chk_week rows 2 and 3. Column j is matched against
                    // (int)DayOfWeek, so column 0 is Sunday.
                    for (int j = 0; j < 7; j++)
                    {
                        if (periodControls.chk_week[(i - 6) * 2, j].Checked)
                            pr.tstate[i] |= 1 << j;
                        if (periodControls.chk_week[(i - 6) * 2 + 1, j].Checked)
                            pr.tstate[i] |= 1 << (8 + j);
                    }
                }
            }

            return pr;
        }

        /// <summary>
        /// Does the reverse of period_getControlValue: it decodes the same bits and times back into
        /// the controls.
        /// </summary>
        private void period_SetControlValue(Period pr)
        {
            for (int i = 0; i < 8; i++)
            {
                periodControls.chk_ton[i].Checked = (pr.tstate[i] & (1 << 18)) != 0;
                periodControls.chk_toff[i].Checked = (pr.tstate[i] & (1 << 17)) != 0;

                DateTime dt1 = Util.UnixTime2DateTime(pr.ton[i].ToString());
                DateTime dt2 = Util.UnixTime2DateTime(pr.toff[i].ToString());

                periodControls.tonTime[i].Text = dt1.ToLongTimeString();
                periodControls.toffTime[i].Text = dt2.ToLongTimeString();

                // Only one-shot rows show a date. Weekly rows set just their time text and their
                // day boxes, and their date controls are left as they were.
                if (i < 6)
                {
                    periodControls.tonDate[i].Text = dt1.ToShortDateString();
                    periodControls.toffDate[i].Text = dt2.ToShortDateString();
                }
                else
                {
                    for (int j = 0; j < 7; j++)
                    {
                        periodControls.chk_week[(i - 6) * 2, j].Checked = (pr.tstate[i] & (1 << j)) != 0;
                    }
                    // Off-day bits 8 to 14 map back to columns 0 to 6, so bit 8 goes to column 0.
                    for (int j = 8; j < 15; j++)
                    {
                        periodControls.chk_week[(i - 6) * 2 + 1, j - 8].Checked = (pr.tstate[i] & (1 << j)) != 0;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes any existing row for this IP first, so a device ends up with a single schedule
        /// row.
        /// </summary>
        private void pr_insert(string ip, Period pr)
        {
            pr_del(ip);

            m_dbConnection = new SQLiteConnection("Data Source=" + db_name + ";Version=3;");

            using (m_dbConnection)
            {
                m_dbConnection.Open();
                // The column list comes out as devip, tstate_1, ton_1, toff_1, and so on up to
                // toff_8. The values below must follow the same order of 25 items.
                string sql = "insert into devperiod (devip";
                int i;

                for (i = 1; i < 9; i++)
                {
                    sql += "," + "tstate_" + i + "," + "ton_" + i + "," + "toff_" + i;
                }

                sql += ") values (@devip,";

                // Slots 0 to 6 end with a comma. Slot 7 closes the value list with ")" instead.
                for (i = 0; i < 8; i++)
                {
                    if (i < 7)
                    {
                        sql += "'" + pr.tstate[i] + "',";
                        sql += "'" + pr.ton[i] + "',";
                        sql += "'" + pr.toff[i] + "',";
                    }
                    else
                    {
                        sql += "'" + pr.tstate[i] + "',";
                        sql += "'" + pr.ton[i] + "',";
                        sql += "'" + pr.toff[i] + "')";
                    }
                }

                Console.WriteLine(sql);

                using (SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection))
                {
                    // Only the IP is passed as a parameter. The schedule numbers are put into the
                    // SQL text as quoted strings.
                    command.Parameters.AddWithValue("@devip", ip);
                    command.ExecuteNonQuery();
                }
            }

            GC.WaitForPendingFinalizers();
            GC.Collect();

            rd();

        }

        private void pr_del(string ip)
        {
            m_dbConnection = new SQLiteConnection("Data Source=" + db_name + ";Version=3;");

            using (m_dbConnection)
            {
                m_dbConnection.Open();

                string sql = "delete from devperiod where devip=@devip";
                using (SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection))
                {
                    command.Parameters.AddWithValue("@devip", ip);
                    command.ExecuteNonQuery();
                }
            }

            GC.WaitForPendingFinalizers();
            GC.Collect();

            rd();
        }

        /// <summary>
        /// Rewrites the row whose devip equals sel_ip. The row's devip can change to ip at the same
        /// time, so a device can be renamed and rescheduled in one statement.
        /// </summary>
        private void pr_modify(string ip, string sel_ip, Period pr)
        {
            m_dbConnection = new SQLiteConnection("Data Source=" + db_name + ";Version=3;");

            using (m_dbConnection)
            {
                m_dbConnection.Open();

                string sql = "update devperiod set devip=@devip";

                for (int i = 1; i < 9; i++)
                {
                    // Each slot adds a fragment such as ",tstate_1='…',ton_1='…',toff_1='…' ". The
                    // trailing space separates the last fragment from "where".
                    sql += "," + "tstate_" + i + "=" + "'" + pr.tstate[i - 1] + "'"
                        + "," + "ton_" + i + "=" + "'" + pr.ton[i - 1] + "'"
                        + "," + "toff_" + i + "=" + "'" + pr.toff[i - 1] + "'" + " ";
                }
                sql += "where devip = @sel_ip";

                Console.WriteLine(sql);

                using (SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection))
                {
                    command.Parameters.AddWithValue("@devip", ip);
                    command.Parameters.AddWithValue("@sel_ip", sel_ip);
                    command.ExecuteNonQuery();
                }
            }

            GC.WaitForPendingFinalizers();
            GC.Collect();

            rd();
        }

        /// <summary>
        /// Returns null when the IP has no row, and a filled Period otherwise. Column values are
        /// read as text and parsed, so a non-numeric value throws out of this method.
        /// </summary>
        private Period load_period_db(string ip)
        {
            Period pr = null;

            m_dbConnection = new SQLiteConnection("Data Source=" + db_name + ";Version=3;");

            using (m_dbConnection)
            {
                m_dbConnection.Open();

                string sql = "select * from devperiod where devip=@devip";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection))
                {
                    command.Parameters.AddWithValue("@devip", ip);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first matching row is used.
                        if (reader.Read())
                        {
                            pr = new Period();
                            for (int i = 0; i < 8; i++)
                            {
                                int tstate = int.Parse(reader["tstate_" + (i + 1)].ToString());
                                long ton = long.Parse(reader["ton_" + (i + 1)].ToString());
                                long toff = long.Parse(reader["toff_" + (i + 1)].ToString());
                                pr.tstate[i] = tstate;
                                pr.ton[i] = ton;
                                pr.toff[i] = toff;
                            }
                        }

                        // Any further rows for the same IP are read and dropped.
                        while (reader.Read()) { }
                    }
                }
            }

            GC.WaitForPendingFinalizers();
            GC.Collect();

            return pr;
        }

        private void load_period(string ip)
        {
            Period pr = load_period_db(ip);

            // When no row exists, a fresh Period fills the controls, so values from the previously
            // selected device do not stay on screen.
            if (pr != null)
                period_SetControlValue(pr);
            else
            {
                pr = new Period();
                period_SetControlValue(pr);
            }
        }

        //event define
        private void btnCheck_Click(object sender, EventArgs e)
        {
            string desIpAddr = ipaddr.Text;
            // Sends the check request to the address typed in ipaddr, not to a unit from
            // devControl.
            myUdp.xsend(desIpAddr, Proto.dev_check());
        }


        /// <summary>
        /// Takes one complete, checked frame from RcvDeal and acts on it by header byte. rdt[2] is
        /// the command byte in each layout.
        /// </summary>
        private void PkDeal(IPEndPoint ip, byte[] rdt, int len)
        {
            int i, j;
            int v;
            int ndev = 0;

            byte[] recv = new byte[len];
            // The received bytes are copied to exactly len bytes before logging, because the
            // buffer passed in can be longer than the frame.
            Array.Copy(rdt, recv, len);

            string hs = Util.ByteArrayToHexString(recv);
            string prompt = "rcv " + ip.Address.ToString() + ":" + hs;
            Console.WriteLine(prompt);
            Util.xlog(prompt);

            if (devControl == null)
                return;

            // Any frame from a known unit marks it reachable: it clears the pending send and the
            // timeout, and turns its LED green. Frames from addresses not in devControl are
            // ignored after logging.
            for (i = 0; i < devControl.Length; i++)
            {
                if (devControl[i].ip.Text.Equals(ip.Address.ToString()))
                {
                    ndev = i;
                    devControl[i].send_flag = 0;
                    devControl[i].tmo = 0;
                    devControl[i].led_net_status.ForeColor = Color.Green;
                    break;
                }
            }

            if (i >= devControl.Length)
                return;

            MethodInvoker mi;

            switch (rdt[0])
            {
                // A 25-byte delay report. Bytes 3 to 11 are the nine "on" channels and bytes 12 to
                // 20 are the nine "off" channels.
                case ConstVal.HEAD_LONG:
                    if (len != 25)
                        return;
                    if (rdt[2] != ConstVal.CMD_DELAY)
                        return;

                    for (i = 3, j = 0; i < 12; i++, j++)
                    {
                        // Each byte carries a checkbox flag in bit 7 and twice the delay in its
                        // low 7 bits. For example, 0x8A gives a checked box and 10/2 = 5. This is
                        // the inverse of btSave_Click's encoding.
                        v = rdt[i] & 0x7f;
                        v /= 2;
                        mi = delegate()
                        {
                            on_delay_list[j].Text = v.ToString();
                            if ((rdt[i] & 0x80) > 0)
                            {
                                on_chklist[j].Checked = true;
                            }
                            else
                            {
                                on_chklist[j].Checked = false;
                            }
                        };
                        // Invoke waits for the delegate to finish, so the loop variables i and j
                        // the delegate captures still hold this iteration's values when it runs.
                        this.Invoke(mi);
                    }
                    for (i = 12, j = 0; i < 21; i++, j++)
                    {
                        v = rdt[i] & 0x7f;
                        v /= 2;
                        mi = delegate()
                        {
                            off_delay_list[j].Text = v.ToString();
                            if ((rdt[i] & 0x80) > 0)
                            {
                                off_chklist[j].Checked = true;
                            }
                            else
                            {
                                off_chklist[j].Checked = false;
                            }
                        };
                        this.Invoke(mi);

                    }

                    mi = delegate()
                    {
                        if (tab_index == 1) pl.Focus();
                    };
                    this.Invoke(mi);
                    break;
                case ConstVal.HEAD_ACK:
                    // An acknowledgement of a delay save shows a message. An acknowledgement of a
                    // timer command clears need_update, which stops period_deal from sending it
                    // again.
                    if (rdt[2] == ConstVal.CMD_DELAY)
                    {
                        string str = (lang_flag == 0) ? "保存成功!" : "Save successful!";
                        MessageBox.Show(str);
                    }
                    else if (rdt[2] == ConstVal.CMD_TMR)
                    {
                        devControl[ndev].need_update = 0;
                    }
                    break;
                // A 7-byte status frame. Byte 4 holds the current output bits and byte 5 holds the
                // mask of outputs that count.
                case ConstVal.HEAD_STATUS:
                    if (len != 7)
                        return;
                    if (rdt[2] != ConstVal.CMD_CHECK)
                        return;
                    int led = rdt[4];
                    int mask = rdt[5];

                    mi = delegate()
                    {
                        devControl[ndev].update_led(led, mask);
                    };
                    this.Invoke(mi);

                    if (dev_jilian)
                    {
                        // jl_sw_flag 1 means this unit is part of an "on" chain. Once every masked
                        // output is on, the chain moves to the next unit. For example, led 0b0111
                        // and mask 0b0111 pass, but led 0b0101 does not.
                        if (devControl[ndev].jl_sw_flag == 1)
                        {
                            if ((led & mask) == mask)
                            {
                                devControl[ndev].jl_sw_flag = 0;
                                ndev++;
                                if (ndev < devControl.Length)
                                {
                                    devControl[ndev].jl_sw_flag = 1;
                                    // Only the next unit is sent a command. Its reply, or its
                                    // timeout in timer1_Tick, moves the chain on again.
                                    myUdp.send(ref devControl[ndev], tick, Proto.open());
                                }
                                else
                                {
                                    // The last unit is on, so the chain is done and unit 0's
                                    // button is enabled again, as on a timeout.
                                    mi = delegate()
                                    {
                                        devControl[0].bt_on.Enabled = true;
                                    };
                                    this.Invoke(mi);
                                }
                            }
                        }
                        else if (devControl[ndev].jl_sw_flag == 2)
                        {
                            // An "off" chain moves on only when none of the masked outputs is on.
                            // For example, led 0b0100 with mask 0b0011 counts as off.
                            if ((led & mask) == 0)
                            {
                                devControl[ndev].jl_sw_flag = 0;
                                ndev++;
                                if (ndev < devControl.Length)
                                {
                                    devControl[ndev].jl_sw_flag = 2;
                                    myUdp.send(ref devControl[ndev], tick, Proto.close());
                                }
                                else
                                {
                                    // The last unit is off, so the chain is done: unit 0's button
                                    // is enabled again, and so is button8 after off-work mode.
                                    mi = delegate()
                                    {
                                        devControl[0].bt_off.Enabled = true;
                                    };
                                    this.Invoke(mi);
                                    if (off_work_mode == true)
                                    {
                                        off_work_mode = false;
                                        mi = delegate()
                                        {
                                            button8.Enabled = true;
                                        };
                                        this.Invoke(mi);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without cascade, off-work mode ends on the first status reply in which
                        // all masked outputs are off.
                        if (off_work_mode == true)
                        {
                            if ((led & mask) == 0)
                            {
                                off_work_mode = false;
                                mi = delegate()
                                {
                                    button8.Enabled = true;
                                };
                                this.Invoke(mi);
                                Console.Out.WriteLine("级联下班完成");
                                Util.xlog("级联下班完成");
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Frames bytes from datagrams using the shared PK state, which keeps its state across
        /// calls, so a frame can span datagrams. Datagrams shorter than 3 bytes are dropped without
        /// changing that state.
        /// </summary>
        private void RcvDeal(IPEndPoint ip, byte[] rdt)
        {
            if (rdt.Length < 3)
                return;
            for (int i = 0; i < rdt.Length; i++)
            {
                switch (PK.state)
                {
                    // State 0 skips bytes until a known header arrives. The header fixes the frame
                    // length: 25 bytes for a long frame, 7 for status, and 3 for an
                    // acknowledgement.
                    case 0:
                        if (rdt[i] == ConstVal.HEAD_LONG)
                        {
                            PK.len = 25;
                            PK.index = 0;
                            PK.xr = 0;
                            // The header is stored but not XORed into PK.xr, so the check covers
                            // only the bytes after it.
                            PK.buf[PK.index++] = rdt[i];
                            PK.state++;
                        }
                        else if (rdt[i] == ConstVal.HEAD_STATUS)
                        {
                            PK.len = 7;
                            PK.index = 0;
                            PK.xr = 0;
                            PK.buf[PK.index++] = rdt[i];
                            PK.state++;
                        }
                        else if (rdt[i] == ConstVal.HEAD_ACK)
                        {
                            PK.len = 3;
                            PK.index = 0;
                            PK.xr = 0;
                            PK.buf[PK.index++] = rdt[i];
                            PK.state++;
                        }
                        break;
                    case 1:
                        if (PK.index < PK.len)
                        {
                            PK.buf[PK.index++] = rdt[i];
                            // A frame passes when the XOR of all its bytes after the header is 0.
                            // Acknowledgements are accepted without this check.
                            PK.xr ^= rdt[i];
                            if (PK.index == PK.len)
                            {
                                if (PK.xr == 0 || PK.buf[0] == ConstVal.HEAD_ACK)
                                {
                                    // PkDeal runs on the UI thread, as timer1_Tick and the buttons
                                    // do, since all of them change the units' state and controls.
                                    MethodInvoker mi = delegate()
                                    {
                                        PkDeal(ip, PK.buf, PK.len);
                                    };
                                    this.Invoke(mi);
                                }
                                // The state returns to 0 after every complete frame, whether it
                                // was accepted or not, so the next byte is searched for a header.
                                PK.state = 0;
                            }
                        }
                        break;
                    default:
                        PK.state = 0;
                        break;
                }
            }
        }

        private void chkJilian_CheckedChanged(object sender, EventArgs e)
        {
            // When nothing is selected, SelectedIndex is -1, and the unchecked cast turns it into
            // 255.
            byte start_pos = (byte)cbJilianStartPos.SelectedIndex;
            string desIpAddr = ipaddr.Text;
            bool jl_flag = chkJilian.Checked;

            // Checking the box enables the start-position picker and sends a cascade command with
            // that position. Unchecking it sends the cancel command.
            if (jl_flag)
            {
                cbJilianStartPos.Enabled = true;
                myUdp.xsend(desIpAddr, Proto.jl(start_pos));
            }
            else
            {
                cbJilianStartPos.Enabled = false;
                myUdp.xsend(desIpAddr, Proto.not_jl(start_pos));
            }
        }

        private void cbJilianStartPos_SelectedIndexChanged(object sender, EventArgs e)
        {
            byte start_pos = (byte)cbJilianStartPos.SelectedIndex;
            string desIpAddr = ipaddr.Text;
            // Every change of start position resends the cascade command, whether or not chkJilian
            // is checked.
            myUdp.xsend(desIpAddr, Proto.jl(start_pos));
        }

        private void ipaddr_TextChanged(object sender, EventArgs e)
        {
            string ip_str = ipaddr.Text;
            // Saves the address on every text change, so a partly typed address is also stored.
            Properties.Settings.Default.Ipaddr = ip_str;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Probes only units whose LED is red and that have no reply pending. Setting send_flag
        /// makes timer1_Tick apply its timeout to the probe.
        /// </summary>
        private void check_dev_state()
        {
            int i;
            int dev_cnt = devControl.Length;
            for (i = 0; i < dev_cnt; i++)
            {
                if (devControl[i].send_flag == 0)
                {
                    if (devControl[i].led_net_status.ForeColor == Color.Red)
                    {
                        devControl[i].send_flag = 1;
                        myUdp.send(ref devControl[i], tick, Proto.check());
                    }
                }
            }
        }

        /// <summary>
        /// Runs the timeout, polling and schedule work. Nothing happens until the tab control, the
        /// panel and the device array exist.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            int i;
            int dev_cnt;
            int j;

            if (this.tc == null)
                return;

            if (pl == null)
                return;

            if (devControl == null)
                return;

            // tick grows by 100 per call. The modulo tests below then fire every 5, 50 and 10
            // calls, as long as tick stays a multiple of 100.
            tick += 100;

            dev_cnt = devControl.Length;
            for (i = 0; i < dev_cnt; i++)
            {
                if (devControl[i].send_flag > 0)
                {
                    // A unit counts as timed out once tick passes its stored devControl[i].tick by
                    // more than 500, which is five calls of this handler.
                    if (tick > (devControl[i].tick + 500))
                    {
                        Util.xlog("tmo");

                        devControl[i].send_flag = 0;
                        devControl[i].tmo = 1;
                        devControl[i].led_net_status.ForeColor = Color.Red;
                        // In cascade mode a silent unit does not stop the chain. The next unit
                        // gets the same open or close command, so one unit that is offline is
                        // skipped.
                        if (dev_jilian == true)
                        {
                            j = i + 1;
                            if (j < devControl.Length)
                            {
                                if (devControl[i].jl_sw_flag == 1)
                                {
                                    devControl[j].jl_sw_flag = 1;
                                    devControl[j].send_flag = 1;
                                    myUdp.send(ref devControl[j], tick, Proto.open());
                                }
                                else if (devControl[i].jl_sw_flag == 2)
                                {
                                    devControl[j].jl_sw_flag = 2;
                                    devControl[j].send_flag = 1;
                                    myUdp.send(ref devControl[j], tick, Proto.close());
                                }
                            }
                            else
                            {
                                // The timed-out unit was the last in the chain, so unit 0's
                                // matching button is enabled again.
                                if (devControl[i].jl_sw_flag == 1)
                                {
                                    Console.Out.WriteLine("级联打开完成");
                                    MethodInvoker mi = delegate()
                                    {
                                        devControl[0].bt_on.Enabled = true;
                                    };
                                    this.Invoke(mi);
                                }
                                if (devControl[i].jl_sw_flag == 2)
                                {
                                    Console.Out.WriteLine("级联关闭完成");
                                    MethodInvoker mi = delegate()
                                    {
                                        devControl[0].bt_off.Enabled = true;
                                    };
                                    this.Invoke(mi);
                                }
                                if (off_work_mode == true)
                                {
                                    if (devControl[i].jl_sw_flag == 2)
                                    {
                                        Console.Out.WriteLine("级联下班完成");
                                        Util.xlog("级联下班完成");
                                        off_work_mode = false;
                                        MethodInvoker mi = delegate()
                                        {
                                            devControl[0].bt_off.Enabled = true;
                                            button8.Enabled = true;
                                        };
                                        this.Invoke(mi);
                                    }
                                }
                            }
                            // The timed-out unit leaves the chain, whether or not the chain
                            // continued.
                            devControl[i].jl_sw_flag = 0;
                        }
                    }
                }
            }

            if ((tick % 500) == 0)
            {
                // Green units without a pending send are polled only while tab 1 is showing.
                if (tc.SelectedIndex == 1)
                {
                    for (i = 0; i < dev_cnt; i++)
                    {
                        if (devControl[i].send_flag == 0)
                        {
                            if (devControl[i].led_net_status.ForeColor == Color.Green)
                            {
                                devControl[i].send_flag = 1;
                                myUdp.send(ref devControl[i], tick, Proto.check());
                            }
                        }
                    }
                }
            }

            if ((tick % 5000) == 0)
            {
                Util.xlog("check offline dev");
                if (tc.SelectedIndex == 1)
                {
                    check_dev_state();
                }
            }

            if ((tick % 1000) == 0)
            {
                if (tc.SelectedIndex == 1)
                {
                    // Schedules are checked every ten calls, and only while tab 1 is selected.
                    period_deal();
                }
            }
        }
        private void chkJilian_Click(object sender, EventArgs e)
        {
            byte start_pos = (byte)cbJilianStartPos.SelectedIndex;
            string desIpAddr = ipaddr.Text;
            bool jl_flag = chkJilian.Checked;

            if (jl_flag)
            {
                cbJilianStartPos.Enabled = true;
                myUdp.xsend(desIpAddr, Proto.jl(start_pos));
            }
            else
            {
                cbJilianStartPos.Enabled = false;
                myUdp.xsend(desIpAddr, Proto.not_jl(start_pos));
            }
        }

        /// <summary>
        /// Packs nine "on" delays and nine "off" delays into 18 bytes: delay times 2, capped at
        /// 127, with bit 7 set when the channel's box is checked. For example, 5 with the box
        /// checked gives 0x8A, and 70 gives 140, capped to 127, which reads back as 63.
        /// </summary>
        private void btSave_Click(object sender, EventArgs e)
        {
            byte[] data = new byte[18];
            int i;
            int v = 0;

            i = 0;
            // The first entry that fails to parse shows the exception and ends the method, so
            // nothing is sent.
            while (i < 9)
            {
                try
                {
                    v = int.Parse(on_delay_list[i].Text);
                    v *= 2;
                    if (v > 127)
                        v = 127;
                    if (on_chklist[i].Checked)
                        v |= 0x80;
                    data[i] = (byte)v;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                    return;
                }
                i++;
            }
            i = 0;
            while (i < 9)
            {
                try
                {
                    v = int.Parse(off_delay_list[i].Text);
                    v *= 2;
                    if (v > 127)
                        v = 127;
                    if (off_chklist[i].Checked)
                        v |= 0x80;
                    data[9 + i] = (byte)v;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                    return;
                }
                i++;
            }

            string desIpAddr = ipaddr.Text;

            myUdp.xsend(desIpAddr, Proto.dev_save(data));
        }

        private void btTest_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Compares the current time with each unit's stored schedule. A unit that is due gets
        /// need_update set, and then up to six timer commands are sent to it.
        /// </summary>
        private void period_deal()
        {
            int i;
            int j;
            int tstate = 1;
            DateTime t1 = DateTime.Now;
            long tt = Util.DateTime2UnixTime(t1);

            int dev_cnt = devControl.Length;
            if (dev_cnt <= 0)
                return;
            // In cascade mode only unit 0 is scheduled and sent the command. The other units are
            // reached by the chain in PkDeal and timer1_Tick.
            if (dev_jilian == true)
                dev_cnt = 1;

            for (j = 0; j < dev_cnt; j++)
            {
                string ip_addr = devControl[j].ip.Text;
                Period pr = load_period_db(ip_addr);

                if (pr == null)
                    continue;

                for (i = 0; i < 6; i++)
                {
                    if ((pr.tstate[i] & (1 << 18)) != 0)
                    {
                        // A slot fires only when the current time is strictly between ton and
                        // ton+3. With whole seconds, ton = 1000 matches at 1001 or 1002 only.
                        if (tt > pr.ton[i] && tt < pr.ton[i] + 3)
                        {
                            tstate = 1;
                            devControl[j].need_update = 1;
                            devControl[j].send_cnt = 0;
                            devControl[j].sw_state = tstate;
                        }
                    }
                    // Slots are checked in order and an off check comes after an on check, so when
                    // several slots are due, the last match sets sw_state.
                    if ((pr.tstate[i] & (1 << 17)) != 0)
                    {
                        if (tt > pr.toff[i] && tt < pr.toff[i] + 3)
                        {
                            tstate = 0;
                            devControl[j].need_update = 1;
                            devControl[j].send_cnt = 0;
                            devControl[j].sw_state = tstate;
                        }
                    }
                }

                for (i = 6; i < 8; i++)
                {
                    int d1 = (int)t1.DayOfWeek;
                    // The current time is pinned to 1 January 1970, so it can be compared with the
                    // weekly times of day saved by period_getControlValue.
                    DateTime t2 = new DateTime(1970, 1, 1, t1.Hour, t1.Minute, t1.Second);
                    tt = Util.DateTime2UnixTime(t2);
                    int v;

                    if ((pr.tstate[i] & (1 << 18)) != 0)
                    {
                        // The on days are bits 0 to 6. d1 comes from DayOfWeek, so Sunday is bit 0
                        // and Monday is bit 1.
                        v = pr.tstate[i] & 0x7f;
                        if ((v & (1 << d1)) != 0)
                        {
                            if (tt > pr.ton[i] && tt < pr.ton[i] + 3)
                            {
                                tstate = 1;
                                devControl[j].need_update = 1;
                                devControl[j].send_cnt = 0;
                                devControl[j].sw_state = tstate;
                            }
                        }
                    }
                    if ((pr.tstate[i] & (1 << 17)) != 0)
                    {
                        // Shifting right by 8 brings the off-day bits 8 to 14 down to bits 0 to 6
                        // for the test on d1.
                        v = pr.tstate[i] >> 8;
                        if ((v & (1 << d1)) != 0)
                        {
                            if (tt > pr.toff[i] && tt < pr.toff[i] + 3)
                            {
                                tstate = 0;
                                devControl[j].need_update = 1;
                                devControl[j].send_cnt = 0;
                                devControl[j].sw_state = tstate;
                            }
                        }
                    }
                }
            }

            // Each due unit is sent the command once per run, with send_cnt counting the sends. An
            // acknowledgement with CMD_TMR in PkDeal clears need_update; otherwise sending stops
            // at the sixth send.
            for (i = 0; i < dev_cnt; i++)
            {
                if (devControl[i].need_update > 0)
                {
                    tstate = devControl[i].sw_state;
                    if (tstate == 0)
                    {
                        Util.xlog("定时关闭 " + devControl[i].send_cnt);

                        // In cascade mode the unit's chain flag is set, so its status reply in
                        // PkDeal passes the command down the chain. The buttons are switched as if
                        // the user had pressed one.
                        if (dev_jilian == true)
                        {
                            devControl[i].jl_sw_flag = 2;
                            devControl[i].bt_on.Enabled = true;
                            devControl[i].bt_off.Enabled = false;
                        }
                        myUdp.send(ref devControl[i], tick, Proto.tmr_off());
                    }
                    else
                    {
                        Util.xlog("定时打开 " + devControl[i].send_cnt);

                        if (dev_jilian == true)
                        {
                            devControl[i].jl_sw_flag = 1;
                            devControl[i].bt_on.Enabled = false;
                            devControl[i].bt_off.Enabled = true;
                        }
                        myUdp.send(ref devControl[i], tick, Proto.tmr_on());
                    }

                    devControl[i].send_cnt++;
                    if (devControl[i].send_cnt >= 6)
                    {
                        devControl[i].need_update = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Cascade mode leaves only unit 0's buttons enabled, so a manual switch also starts from
        /// the head of the chain. The setting is saved each time the box changes.
        /// </summary>
        private void chkRealTimeJilian_CheckedChanged(object sender, EventArgs e)
        {
            if (this.devControl == null)
                return;

            int dev_cnt = this.devControl.Length;

            CheckBox chk = sender as CheckBox;
            bool f = chk.Checked;
            dev_jilian = f;
            for (int i = 1; i < dev_cnt; i++)
            {
                devControl[i].bt_on.Enabled = !f;
                devControl[i].bt_off.Enabled = !f;
            }
            Properties.Settings.Default.DevJilian = dev_jilian;
            Properties.Settings.Default.Save();
            if (tab_index == 1) pl.Focus();
        }

        /// <summary>
        /// After confirmation, the chosen file replaces the database file in the startup folder,
        /// and the device list is filled again. A failed copy or refill shows a single message.
        /// </summary>
        private void btImport_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "db file(*.db)|*.db";
            dialog.ValidateNames = true;
            dialog.CheckPathExists = true;
            dialog.CheckFileExists = true;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string str;
                string str1;
                DialogResult result;

                if (lang_flag == 1)
                {
                    str = "Import para will clear the exist data, are you sure to Import?";
                    str1 = "Prompt";
                }
                else
                {
                    str = "导入将清空现有数据，确定要导入吗?";
                    str1 = "提示";
                }

                result = MessageBox.Show(str, str1, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (result == DialogResult.OK)
                {
                    string selected_file = dialog.FileName;
                    string db_file = Application.StartupPath + "\\" + db_name;
                    try
                    {
                        File.Copy(selected_file, db_file, true);
                        devlist_fill();
                    }
                    catch
                    {
                        string str2 = lang_flag == 1 ? "Import fail!" : "导入失败!";
                        MessageBox.Show(str2);
                    }
                }
            }
        }

        void rd()
        {
        }

        /// <summary>
        /// Copies the database file from the startup folder to the chosen path, overwriting any
        /// file already there. A failed copy shows a message.
        /// </summary>
        private void btExport_Click(object sender, EventArgs e)
        {
            string db_file = Application.StartupPath + "\\" + db_name;
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "db file(*.db)|*.db";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.RestoreDirectory = true;

            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string selected_file = saveFileDialog1.FileName;
                try
                {
                    File.Copy(db_file, selected_file, true);
                }
                catch
                {
                    string str = lang_flag == 0 ? "导出失败" : "Export File fail";
                    MessageBox.Show(str);
                }
            }
        }

        /// <summary>
        /// Closing goes ahead only when the user confirms with OK. On cancel, focus goes back to
        /// the panel when tab 1 is active.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            DialogResult result;
            if (lang_flag == 1)
            {
                result = MessageBox.Show("Are you sure to Exit?", "prompt", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            }
            else
            {
                result = MessageBox.Show("确定要退出吗?", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            }
            if (result != DialogResult.OK)
            {
                e.Cancel = true;
                if (tab_index == 1) pl.Focus();
            }
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            if (tab_index == 1)
            {
            }
        }

        /// <summary>
        /// mark holds the index of the highlighted row, or -1 when no row is highlighted. The
        /// coloring here keeps exactly one row highlighted.
        /// </summary>
        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listView1.SelectedIndices.Count > 0)
            {
                if (mark == -1)
                {
                    listView1.Items[listView1.SelectedIndices[0]].BackColor = SystemColors.MenuHighlight;
                    mark = listView1.SelectedIndices[0];
                }
                else
                {
                    if (listView1.SelectedIndices[0] != mark)
                    {
                        int lvcount = listView1.Items.Count;
                        listView1.Items[listView1.SelectedIndices[0]].BackColor = SystemColors.MenuHighlight;
                        // The old row is cleared only when mark is not equal to the item count.
                        if (lvcount != mark)
                        {
                            listView1.Items[mark].BackColor = Color.White;
                        }
                        mark = listView1.SelectedIndices[0];
                    }
                }
                // The second column holds the device IP. The device's name and schedule are loaded
                // into the editor from it.
                string ip_addr = listView1.Items[listView1.SelectedIndices[0]].SubItems[1].Text;
                listView1.Update();
                load_name(ip_addr);
                load_period(ip_addr);
            }
            else
            {
                listView1.Items[mark].BackColor = Color.White;
                mark = -1;
            }
        }

        /// <summary>
        /// Disposes the designer's component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
