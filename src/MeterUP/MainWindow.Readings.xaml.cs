/*
 * Runs the main window's background work: tracking which USB meter is plugged in, refreshing the
 * live readings, redrawing the chart, and reading a meter's stored offline records on request. The
 * loops are written for worker threads: they sleep or wait on events and touch controls only
 * through Dispatcher.Invoke, and each one ends once close_flag is set. New samples pass through
 * push_cal_v/push_cal_a (a moving average), push_record_buf (the record double buffer) and
 * push_chart_buf_from_real (the chart window). refresh_info and pop_chart_buf_to_ui later read
 * those buffers on the UI thread. USB_Ctrl reacts to changes in devmark, readoffline wakes on
 * eventread, and open_csv_event passes a saved file on to be opened.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Linq;
using System.IO;
using System.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using WPFLocalizeExtension.Engine;


namespace MeterUP
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Chart redraw loop for live data, run every 100 ms until close_flag is set. In real mode
        /// it loads the online data on this thread and then updates the chart on the UI thread.
        /// Scroll mode shows the newest samples. The other mode redraws from the full scan and
        /// converts the range selector into a sample window for the time axis. Outside real mode
        /// the loop only sleeps.
        /// </summary>
        private void curve_ui_task()
        {
            while (true)
            {
                Thread.Sleep(100);
                if (close_flag) break;
                if (time_axis.brealmode)
                {
                    // The online data is loaded before Dispatcher.Invoke, so the UI thread only
                    // draws and does not wait for the load.
                    m_range.load_online_vat_dat(in online);
                    base.Dispatcher.Invoke(() =>
                    {
                        //窗体直接操作
                        if (draw_scroll_mode)
                        {
                            pop_chart_buf_to_ui_from_online_real();
                        }
                        else
                        {
                            pop_chart_buf_to_ui_from_online_allscan();
                            // Worked example: with StartPerent at 0, EndPercent equal to Range and
                            // online.Cnt at 1000, the window starts at 0 and the end becomes 1000
                            // - 1 = 999, the last valid index.
                            int new_sample_start = (int)(m_range.StartPerent / m_range.Range * online.Cnt);
                            int new_sample_end = (int)(m_range.EndPercent / m_range.Range * online.Cnt);
                            new_sample_end = new_sample_end - 1;
                            // With no samples (online.Cnt of 0) the end would be -1. It is raised
                            // to 1 so the span below never goes negative.
                            if (new_sample_end < 1) { new_sample_end = 1; }//防护
                            time_axis.samp_time = samp_time;
                            // The window start is offset by online.CoverSum, so the axis does not
                            // count from the first sample still held in online.
                            time_axis.start_samp = new_sample_start + online.CoverSum;
                            // Spreads the window over the dCHART_BUF chart points. In the example
                            // above, 999 samples fall between dCHART_BUF - 1 gaps.
                            time_axis.samp_span = (float)(new_sample_end - new_sample_start) / (CONST.dCHART_BUF - 1);
                        }
                    }
                    );
                }
            }
        }
        /// <summary>
        /// Redraws a loaded CSV file. It runs only when live mode is off, a data pointer is present
        /// and the file holds at least one record. The draw is marshalled to the UI thread because
        /// pop_chart_buf_to_ui writes chart axes.
        /// </summary>
        private unsafe void draw_csv_curve()
        {
            if (!time_axis.brealmode)
            {
                if (csv_file_info.pVAT != null)
                {
                    if (csv_file_info.sum > 0)
                    {
                        base.Dispatcher.Invoke(() =>
                        {
                            pop_chart_buf_to_ui();
                        }
                    );
                    }
                }
            }
        }
        /// <summary>
        /// Checks whether a file has the meter's CSV header. It returns true only when the first
        /// five lines read "SUM,&lt;digits&gt;", "TotalTime,...", "SampTime(ms),&lt;digits&gt;",
        /// "DateTime,..." and then the exact column header line. The file is opened with
        /// FileShare.ReadWrite, so a file still open for writing elsewhere can be checked.
        /// </summary>
        public bool CSV_File_Check(string path)
        {
            bool ret = false;
            FileStream fs = null;
            StreamReader sr = null;
            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs != null)
                {
                    sr = new StreamReader(fs);
                    if (sr != null)
                    {

                        string[] strok;
                        string strline;
                        // A file with fewer lines makes ReadLine return null, so Split throws. The
                        // catch then shows the message and the method returns false.
                        strline = sr.ReadLine();
                        strok = strline.Split(',');
                        // Only the first two fields are checked. An empty count field still
                        // passes, because All over an empty string is true.
                        if ((strok.Length >= 2) && (strok[0] == "SUM") && (strok[1].All(char.IsDigit)))
                        {
                            strline = sr.ReadLine();
                            strok = strline.Split(',');
                            if ((strok.Length >= 2) && (strok[0] == "TotalTime"))
                            {
                                strline = sr.ReadLine();
                                strok = strline.Split(',');
                                if ((strok.Length >= 2) && (strok[0] == "SampTime(ms)") && (strok[1].All(char.IsDigit)))
                                {
                                    strline = sr.ReadLine();
                                    strok = strline.Split(',');
                                    if ((strok.Length >= 2) && (strok[0] == "DateTime"))
                                    {
                                        strline = sr.ReadLine();
                                        // This is an exact string comparison: any change in case,
                                        // spacing or column order fails the check.
                                        if (strline == "Time(hh:mm:ss:ms),Voltage(V),Current(A),Power(W),Temperature")
                                        {
                                            ret = true;
                                        }
                                    }
                                }
                            }
                        }
                        sr.Close(); fs.Close();
                        // Setting both to null after closing keeps the finally block from closing
                        // them a second time.
                        sr = null; fs = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including open errors and short files, is reported in a modal
                // dialog on the UI thread, and false is returned.
                base.Dispatcher.Invoke(() =>
                {
                    DialogManager.ShowModalMessageExternal(this, _lang("_exception_info"), ex.Message);
                }
                );
            }
            finally
            {
                if (fs != null) fs.Close();
                if (sr != null) sr.Close();
            }
            return ret;
        }
        /// <summary>
        /// Device binding loop, polled every 100 ms until close_flag is set. Each change of the
        /// devmark bit mask stops any earlier HID state thread. The loop then reads the shown
        /// device name and serial, and binds the HID link to the first known model whose bit is
        /// set. A model is bound only if its firmware version meets the minimum or the blacklist
        /// check returned true; an older version instead leads to an upgrade prompt.
        /// </summary>
        private void USB_Ctrl()
        {
            uint last_mark = 0;
            bool updateflag = false;
            cur_usb_info.name = "";
            string cur_dev_name = "";
            string cur_dev_sn = "";
            bool bunlock = false;
            while (true)
            {
                updateflag = false;
                bunlock = false;
                // last_mark holds the last devmark that was handled, so the body runs once per change
                // and not on every poll.
                if (last_mark != devmark)    //有变化
                {
                    // A nonzero last_mark means a device was bound before. Its state thread is stopped
                    // and given 100 ms before a new Init.
                    if (last_mark > 0)
                    {
                        hid.closeStateCheckThread();
                        Thread.Sleep(100);
                    }
                    // The name and serial labels are UI elements, so they are read on the
                    // dispatcher thread and copied out before use.
                    base.Dispatcher.Invoke(() =>
                    {
                        cur_dev_name = (m_dev_name.Content as string);
                        cur_dev_sn = (m_sn.Content as string);
                    }
                    );
                    // A true result lets the device be opened below the minimum version, and it
                    // also triggers the ISP steps further down.
                    if (check_prd_in_blacklist(cur_dev_name, cur_dev_sn)) bunlock = true;
                    else bunlock = false;
                    // The models are checked in a fixed order: U3, A2, A2L, A2C, C4, U3L. If
                    // several bits are set, only the first match is bound.
                    if ((devmark & (UInt16)ENUM_USB_DEV.U3) > 0)
                    {
                        // Binding steps: Init with the model's VID/PID, load its device info, then
                        // start the state-check thread. After that, cur_usb_info becomes that
                        // model's info, which readoffline relies on.
                        if (u3version >= DeviceInfo.USBMeter.U3Info.minVersion || bunlock)
                        {
                            hid.Init(DeviceInfo.USBMeter.U3Info.usb_vid, DeviceInfo.USBMeter.U3Info.usb_pid);
                            hid.loadDeviceInfo(ref DeviceInfo.USBMeter.U3Info);
                            hid.openStateCheckThread();
                            cur_usb_info = DeviceInfo.USBMeter.U3Info;
                        }
                        // This is checked separately from the bind above. An old version still
                        // sets updateflag when the device was bound through bunlock. When it was
                        // not bound, cur_usb_info is left as it was.
                        if (u3version < DeviceInfo.USBMeter.U3Info.minVersion)
                        {
                            updateflag = true;
                        }
                    }
                    else if ((devmark & (UInt16)ENUM_USB_DEV.A2) > 0)
                    {
                        if (a2version >= DeviceInfo.USBMeter.A2Info.minVersion || bunlock)
                        {
                            hid.Init(DeviceInfo.USBMeter.A2Info.usb_vid, DeviceInfo.USBMeter.A2Info.usb_pid);
                            hid.loadDeviceInfo(ref DeviceInfo.USBMeter.A2Info);
                            hid.openStateCheckThread();
                            cur_usb_info = DeviceInfo.USBMeter.A2Info;
                        }
                        if (a2version < DeviceInfo.USBMeter.A2Info.minVersion)
                        {
                            updateflag = true;
                        }

                    }
                    else if ((devmark & (UInt16)ENUM_USB_DEV.A2L) > 0)
                    {
                        if (a2lversion >= DeviceInfo.USBMeter.A2LInfo.minVersion || bunlock)
                        {
                            hid.Init(DeviceInfo.USBMeter.A2LInfo.usb_vid, DeviceInfo.USBMeter.A2LInfo.usb_pid);
                            hid.loadDeviceInfo(ref DeviceInfo.USBMeter.A2LInfo);
                            hid.openStateCheckThread();
                            cur_usb_info = DeviceInfo.USBMeter.A2LInfo;
                        }
                        if (a2lversion < DeviceInfo.USBMeter.A2LInfo.minVersion)
                        {
                            updateflag = true;
                        }
                    }
                    else if ((devmark & (UInt16)ENUM_USB_DEV.A2C) > 0)
                    {
                        if (a2cversion >= DeviceInfo.USBMeter.A2CInfo.minVersion || bunlock)
                        {
                            hid.Init(DeviceInfo.USBMeter.A2CInfo.usb_vid, DeviceInfo.USBMeter.A2CInfo.usb_pid);
                            hid.loadDeviceInfo(ref DeviceInfo.USBMeter.A2CInfo);
                            hid.openStateCheckThread();
                            cur_usb_info = DeviceInfo.USBMeter.A2CInfo;
                        }
                        if (a2cversion < DeviceInfo.USBMeter.A2CInfo.minVersion)
                        {
                            updateflag = true;
                        }
                    }
                    else if ((devmark & (UInt16)ENUM_USB_DEV.C4) > 0)
                    {
                        if (c4version >= DeviceInfo.USBMeter.C4Info.minVersion || bunlock)
                        {
                            hid.Init(DeviceInfo.USBMeter.C4Info.usb_vid, DeviceInfo.USBMeter.C4Info.usb_pid);
                            hid.loadDeviceInfo(ref DeviceInfo.USBMeter.C4Info);
                            hid.openStateCheckThread();
                            cur_usb_info = DeviceInfo.USBMeter.C4Info;
                        }
                        if (c4version < DeviceInfo.USBMeter.C4Info.minVersion)
                        {
                            updateflag = true;
                        }

                    }
                    else if ((devmark & (UInt16)ENUM_USB_DEV.U3L) > 0)
                    {
                        if (u3lversion >= DeviceInfo.USBMeter.U3LInfo.minVersion || bunlock)
                        {
                            hid.Init(DeviceInfo.USBMeter.U3LInfo.usb_vid, DeviceInfo.USBMeter.U3LInfo.usb_pid);
                            hid.loadDeviceInfo(ref DeviceInfo.USBMeter.U3LInfo);
                            hid.openStateCheckThread();
                            cur_usb_info = DeviceInfo.USBMeter.U3LInfo;
                        }
                        if (u3lversion < DeviceInfo.USBMeter.U3LInfo.minVersion)
                        {
                            updateflag = true;
                        }
                    }
                    else
                    {
                        // With no known bit set, the cleared name marks "no device" for the check
                        // below and for readoffline.
                        cur_usb_info.name = "";
                    }
                    // A non-empty name means a model was bound on this change or earlier.
                    if (cur_usb_info.name.Length > 0) //可以获取信息，设备已插入
                    {
                        if (bunlock) //凌鸥进入升级通道获取信息
                        {
                            // This waits in 30 ms steps for the HID link to open before any ISP
                            // command is sent. A close request stops the wait early.
                            while (!hid.bOpened)
                            {
                                Thread.Sleep(30);
                                if (close_flag) break;
                            }
                            // The page erase runs only for "U3LP", between ispUnLock and ispLock.
                            // Every unlocked device gets apMarkDisable.
                            if (cur_dev_name == "U3LP")
                            {
                                hid.ispUnLock();
                                hid.ispErasePage(0x080FF000u);
                                hid.ispLock();
                            }
                            hid.apMarkDisable();    //凌鸥解锁升级通道，破坏镜像，则不再读取烧录时间。
                        }
                    }
                    // Recorded here so this devmark value is not handled again on the next poll.
                    last_mark = devmark;
                    if (updateflag)
                    {
                        if (bunlock)
                        {
                            // For an unlocked, outdated device, the state thread is stopped again.
                            // devmark is then re-read after 300 ms, so a change during that wait
                            // is taken as handled.
                            hid.closeStateCheckThread();
                            Thread.Sleep(300);
                            last_mark = devmark;
                        }
                        base.Dispatcher.Invoke(() =>
                        {
                            // This modal dialog blocks the loop until the user closes it. No
                            // further device changes are handled meanwhile.
                            DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_note_upgrade") + "!");
                        }
                        );
                    }
                }
                // This check is needed for the loop to exit, because the loop's condition is
                // always true.
                if (close_flag) break;
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// UI refresh loop, run every 100 ms. Because it is a do-while, it draws at least once even
        /// if close_flag is already set. All reads and writes happen inside Dispatcher.Invoke,
        /// including the averaged V and A, the counters and the timers.
        /// </summary>
        unsafe private void refresh_info()  //更新界面信息：电压，电流，功率，温度，和，时间，电量
        {
            float V, A, W;
            string tempStr, strall;
            do {
                base.Dispatcher.Invoke(() =>
                    {
                        V = get_cal_v();
                        A = get_cal_a();
                        // Power is the magnitude of V times A, so it is never negative, whatever
                        // the current direction.
                        W = Math.Abs(V * A);
                        tempStr = V.ToString("0.0000");
                        // Each value keeps the first six characters of its four-decimal text. For
                        // example, 5.12345 becomes "5.1235", while 12.34567 becomes "12.3457" and
                        // is cut to "12.345".
                        m_v.Content = tempStr.Substring(0, 6) + "V";
                        strall = tempStr.Substring(0, 6) + "V\n";
                        // Current is shown as a magnitude: a negative reading is negated before
                        // formatting, so the sign does not appear.
                        if (A >= 0)
                        {
                            tempStr = A.ToString("0.0000");
                            strall = strall + tempStr.Substring(0, 6) + "A\n";
                            m_a.Content = tempStr.Substring(0, 6) + "A";
                        }
                        else
                        {
                            float dA = -A;
                            tempStr = dA.ToString("0.0000");
                            strall = strall + tempStr.Substring(0, 6) + "A\n";
                            m_a.Content = tempStr.Substring(0, 6) + "A";
                        }
                        tempStr = W.ToString("0.0000");
                        strall = strall + tempStr.Substring(0, 6) + "W";
                        m_w.Content = tempStr.Substring(0, 6) + "W";
                        m_Max.Content = strall;
                        // Temperatures below -40 show as "--". The push methods store -100 in that
                        // case.
                        if (cur_t >= -40)
                        {
                            m_temp.Text = cur_t.ToString("0.0");
                        }
                        else
                        {
                            m_temp.Text = "--";
                        }
                        m_dp.Text = cur_dp.ToString("0.0000");
                        m_dm.Text = cur_dm.ToString("0.0000");
                        m_Ah.Text = mAh.ToString("0.0000");
                        m_Wh.Text = wh.ToString("0.0000");
                        // recTime and runTime are split into hours, minutes and seconds. For
                        // example, 3725 gives 01:02:05. Hours above 99 simply print more digits.
                        m_rec_time.Text = (recTime / 3600).ToString("D2") + ":" + (recTime % 3600 / 60).ToString("D2") + ":" + (recTime % 60).ToString("D2");
                        m_run_time.Text = (runTime / 3600).ToString("D2") + ":" + (runTime % 3600 / 60).ToString("D2") + ":" + (runTime % 60).ToString("D2");
                        // recGrp counts from zero and is shown counting from one.
                        m_grp.Content = (recGrp + 1).ToString("D1");
                    }
                    );
                System.Threading.Thread.Sleep(100);
            }
            while(!close_flag);
        }
        /// <summary>
        /// Offline record reader. It wakes each time eventread is signalled, and a shutdown must
        /// also signal the event for close_flag to be seen. Each stage must succeed before the
        /// next: device present, link open, offline support, record count and its backup copy, the
        /// configuration byte, then the bulk read. Every failure shows its own message and waits
        /// for the next signal.
        /// </summary>
        unsafe private void readoffline()
        {
            while (true)
            {
                eventread.WaitOne();
                if (close_flag) break;
                if (cur_usb_info.name.Length > 0)
                {
                    if (hid.bOpened)
                    {
                        if (cur_usb_info.offline.bDevHas)
                        {
                            offline.reset_all_para_to_default();    //避免读数据后，设备还未应答，此时按了保存按键，就将上次读的数据保存了，虽然应该超时回失败
                            uint sum;
                            // Each EEPROM read writes straight into a stack variable through a
                            // pointer and gives up after 1000 ms.
                            if (hid.ap_eeprom_read_more_asyn(cur_usb_info.offline.sumaddr, 4, &sum, 1000))
                            {
                                uint sumbk;
                                if (hid.ap_eeprom_read_more_asyn(cur_usb_info.offline.sumaddrbk, 4, &sumbk, 1000))
                                {
                                    // Both the count and its backup copy must be within the
                                    // model's maximum. Otherwise the data is reported as invalid.
                                    if ((sum <= cur_usb_info.offline.maxsum) && (sumbk <= cur_usb_info.offline.maxsum))
                                    {
                                        offline.rec_sum = sum;
                                        offline.rec_max = cur_usb_info.offline.maxsum;
                                        byte hour;
                                        if (hid.ap_eeprom_read_more_asyn(cur_usb_info.offline.rec_cfg_addr, 1, &hour, 1000))
                                        {
                                            offline.rec_hour = hour;
                                            // A zero in the configuration byte is reported as
                                            // offline recording switched off. It is checked before
                                            // the count, so an empty store with recording off
                                            // shows the "off" message.
                                            if (offline.rec_hour == 0)
                                            {
                                                base.Dispatcher.Invoke(() =>
                                                {
                                                    DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_offline_close"));
                                                }
                                                );
                                            }
                                            else if (offline.rec_sum == 0)
                                            {
                                                base.Dispatcher.Invoke(() =>
                                                {
                                                    DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_offline_empty"));
                                                }
                                                );
                                            }
                                            else
                                            {
                                                // Each record takes 5 bytes, so 100 records means
                                                // reading 500 bytes into offline.vat. The bulk read
                                                // has a 5000 ms timeout.
                                                if (hid.ap_eeprom_read_more_asyn(cur_usb_info.offline.startaddr, offline.rec_sum * 5, offline.vat, 5000))
                                                {
                                                    //存储文件
                                                    if (save_offline_file())
                                                    {
                                                        // The path and mark are set before the event is
                                                        // signalled, so the waiting side sees both when it
                                                        // wakes.
                                                        open_csv_path = save_offline_path;
                                                        open_csv_mark = true;
                                                        open_csv_event.Set();
                                                    }
                                                }
                                                else
                                                {
                                                    // The same "read failed" message covers a timeout or
                                                    // error on the bulk read. A failed save shows
                                                    // nothing here.
                                                    base.Dispatcher.Invoke(() =>
                                                    {
                                                        DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_read_offl_fail"));
                                                    }
                                                    );
                                                }
                                            }
                                        }
                                        else
                                        {
                                            base.Dispatcher.Invoke(() =>
                                            {
                                                DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_config_info_wrong"));
                                            }
                                            );
                                        }
                                    }
                                    else
                                    {
                                        base.Dispatcher.Invoke(() =>
                                        {
                                            DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_offline_dat_wrong"));
                                        }
                                        );
                                    }
                                }
                                else
                                {
                                    base.Dispatcher.Invoke(() =>
                                    {
                                        DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_access_fail"));
                                    }
                                    );
                                }
                            }
                            else
                            {
                                base.Dispatcher.Invoke(() =>
                                {
                                    DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_access_fail"));
                                }
                                );
                            }
                        }
                        else
                        {
                            base.Dispatcher.Invoke(() =>
                            {
                                DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_dev_not_sup_op"));
                            }
                            );
                        }
                    }
                    else
                    {
                        base.Dispatcher.Invoke(() =>
                        {
                            DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_dev_not_ready"));
                        }
                        );
                    }
                }
                else
                {
                    base.Dispatcher.Invoke(() =>
                    {
                        DialogManager.ShowModalMessageExternal(this, _lang("_note"), _lang("_no_dev"));
                    }
                    );
                }
            }
        }
        /// <summary>
        /// Moving-average window for voltage. Each value shifts left by one, so the oldest is
        /// dropped and v goes into the last of the dCAL_SIZE slots. The ref parameter is only read.
        /// </summary>
        void push_cal_v(ref float v)
        {
            int i;
            for (i = 0; i < CONST.dCAL_SIZE - 1; i++)
            {
                v_cal_buf[i] = v_cal_buf[i + 1];
            }
            v_cal_buf[i] = v;
        }

        /// <summary>
        /// Same shift-and-append window as push_cal_v, but for current.
        /// </summary>
        void push_cal_a(ref float a)
        {
            int i;
            for (i = 0; i < CONST.dCAL_SIZE - 1; i++)
            {
                a_cal_buf[i] = a_cal_buf[i + 1];
            }
            a_cal_buf[i] = a;
        }

        /// <summary>
        /// The voltage shown is the plain mean of all dCAL_SIZE slots, including slots not filled
        /// yet.
        /// </summary>
        float get_cal_v()
        {
            int i;
            float ret = 0;
            for (i = 0; i < CONST.dCAL_SIZE; i++)
            {
                ret = ret + v_cal_buf[i];
            }
            ret = ret / CONST.dCAL_SIZE;
            return ret;
        }
        /// <summary>
        /// Returns the mean current with a dead band that sets small values to zero.
        /// </summary>
        float get_cal_a()
        {
            int i;
            float ret = 0;
            for (i = 0; i < CONST.dCAL_SIZE; i++)
            {
                ret = ret + a_cal_buf[i];
            }
            ret = ret / CONST.dCAL_SIZE;
            // The band is not symmetric. For example, -0.001 is set to 0, while 0.0003 is kept.
            if (ret > -0.002f && ret < 0.0002f) { ret = 0; }
            return ret;
        }

        /// <summary>
        /// Stores one sample in the active half of the record double buffer. It does this only
        /// while recording is on and not paused.
        /// </summary>
        unsafe void push_record_buf(ref float v, ref float a, ref float t)
        {
            // t is passed by ref, so the -100 marker for temperatures below -40 also changes the
            // caller's variable. A later push with the same variable sees -100.
            if (t < -40) t = -100;
            if (bInRecordMode && !pause)
            {
                if (record_buf.sel_buf1)
                {
                    // A sample arriving when the selected half already holds buf_max entries is
                    // dropped, and neither count changes.
                    if (record_buf.buf1_cnt < record_buf.buf_max)
                    {
                        record_buf.buf1[record_buf.buf1_cnt].V = v;
                        record_buf.buf1[record_buf.buf1_cnt].A = a;
                        record_buf.buf1[record_buf.buf1_cnt].T = t;
                        record_buf.buf1_cnt++;
                        // all_cnt counts every stored sample across both halves, and
                        // buf1_cnt/buf2_cnt count each half.
                        record_buf.all_cnt++;
                    }
                }
                else
                {
                    if (record_buf.buf2_cnt < record_buf.buf_max)
                    {
                        record_buf.buf2[record_buf.buf2_cnt].V = v;
                        record_buf.buf2[record_buf.buf2_cnt].A = a;
                        record_buf.buf2[record_buf.buf2_cnt].T = t;
                        record_buf.buf2_cnt++;
                        record_buf.all_cnt++;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a live sample to the chart window, but only in real mode. Power is stored as the
        /// magnitude of v times a.
        /// </summary>
        void push_chart_buf_from_real(ref float v, ref float a, ref float t)
        {   //循环使用，不满则还放末尾，满了则前移。
            if (time_axis.brealmode)
            {
                // Like push_record_buf, this marks temperatures below -40 as -100 through the ref
                // parameter.
                if (t < -40) t = -100;
                // The buffers fill from index 0 until dCHART_BUF samples are held. chartbuf_cnt
                // then stays at dCHART_BUF.
                if (chartbuf_cnt < CONST.dCHART_BUF)
                {
                    chartv_buf[chartbuf_cnt] = v;
                    charta_buf[chartbuf_cnt] = a;
                    chartw_buf[chartbuf_cnt] = Math.Abs(v * a);
                    chartt_buf[chartbuf_cnt] = t;
                    chartbuf_cnt++;
                }
                else
                {
                    // Once full, every entry shifts one slot toward index 0, and the newest sample
                    // overwrites the last slot. Index 0 always holds the oldest sample.
                    int i;
                    for (i = 0; i < (CONST.dCHART_BUF - 1); i++)
                    {
                        chartv_buf[i] = chartv_buf[i + 1];
                        charta_buf[i] = charta_buf[i + 1];
                        chartw_buf[i] = chartw_buf[i + 1];
                        chartt_buf[i] = chartt_buf[i + 1];
                    }
                    chartv_buf[CONST.dCHART_BUF - 1] = v;
                    charta_buf[CONST.dCHART_BUF - 1] = a;
                    chartw_buf[CONST.dCHART_BUF - 1] = Math.Abs(v * a);
                    chartt_buf[CONST.dCHART_BUF - 1] = t;
                }
            }
        }
        /// <summary>
        /// Copies the chart buffers into the draw buffers and refills the chart series. It then
        /// sets the Y-axis bounds of each visible series. It changes WPF chart objects, so it must
        /// run on the UI thread, as its callers ensure through Dispatcher.Invoke.
        /// </summary>
        unsafe void pop_chart_buf_to_ui()
        {
            int i;
            for (i = 0; i < CONST.dCHART_BUF; i++)
            {
                drawv_buf[i] = chartv_buf[i];
                // With cfg_cur_dir set, current is drawn with its sign. Otherwise values above -20
                // are drawn as magnitudes and lower values keep their sign. For example, -1.5 is
                // drawn as 1.5, while -25 stays -25.
                if (Meter.Properties.Settings.Default.cfg_cur_dir)
                {
                    drawa_buf[i] = charta_buf[i];
                }
                else
                {
                    //U3/U3LP/A2/A2L/A2C 双向测量，C4/C4BT 单向测量，单向测量时，充电电流会读到0，</-20则反向读到很大负值
                    if (charta_buf[i] > -20) drawa_buf[i] = Math.Abs(charta_buf[i]);
                    else { drawa_buf[i] = charta_buf[i]; }
                }

                draww_buf[i] = chartw_buf[i];
                drawt_buf[i] = chartt_buf[i];
            }
            // The bounds come from get_array_min_int and get_array_max_int. The second argument
            // differs per series: 5 for voltage and current, 20 for power, 10 for temperature.
            float min1, max1, min2, max2, min3, max3, min4, max4;
            min1 = get_array_min_int(ref drawv_buf, 5);
            max1 = get_array_max_int(ref drawv_buf, 5);
            min2 = get_array_min_int(ref drawa_buf, 5);
            max2 = get_array_max_int(ref drawa_buf, 5);
            min3 = get_array_min_int(ref draww_buf, 20);
            max3 = get_array_max_int(ref draww_buf, 20);

            min4 = get_array_min_int(ref drawt_buf, 10);
            max4 = get_array_max_int(ref drawt_buf, 10);

            // Lower bounds are floored: voltage and power at 0, current at -10, temperature at
            // -40. The floor keeps the -100 "no sensor" marker below the visible axis.
            if (min1 < 0) { min1 = 0; }
            if (min2 < -10) { min2 = -10; }
            if (min3 < 0) { min3 = 0; }
            if (min4 < -40) { min4 = -40; }
            // Each series is cleared and refilled with all dCHART_BUF points, so the chart always
            // shows the whole draw buffer.
            vcv.Clear();
            acv.Clear();
            wcv.Clear();
            tcv.Clear();
            vcv.AddRange(drawv_buf);
            acv.AddRange(drawa_buf);
            wcv.AddRange(draww_buf);
            tcv.AddRange(drawt_buf);
            // Axes are set by index: 0 for voltage, 1 for temperature, 2 for power and 3 for
            // current. Bounds change only for series turned on in the settings.
            if (Meter.Properties.Settings.Default.cfg_show_v)
            {
                m_serials.AxisY.ElementAt(0).MinValue = min1;
                m_serials.AxisY.ElementAt(0).MaxValue = max1;
            }
            if (Meter.Properties.Settings.Default.cfg_show_a)
            {
                m_serials.AxisY.ElementAt(3).MinValue = min2;
                m_serials.AxisY.ElementAt(3).MaxValue = max2;
            }
            if (Meter.Properties.Settings.Default.cfg_show_w)
            {
                m_serials.AxisY.ElementAt(2).MinValue = min3;
                m_serials.AxisY.ElementAt(2).MaxValue = max3;
            }
            if (Meter.Properties.Settings.Default.cfg_show_temp)
            {
                m_serials.AxisY.ElementAt(1).MinValue = min4;
                m_serials.AxisY.ElementAt(1).MaxValue = max4;
            }
        }
    }
}
