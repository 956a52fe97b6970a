/*
 * Drives the display side of the meter window: it shows or hides chart series, pages and pause
 * controls, turns CSV samples loaded from disk into fixed-size chart buffers, and runs the
 * background loops. Two multimedia timers share one callback: one samples live values while USB
 * data is arriving, and one counts recorded seconds. A worker thread waits on open_csv_event,
 * loads the file into csv_file_info, then refills the buffers and redraws; OnRangeChanged repeats
 * that refill for a new selection. behavior_gov polls every 50 ms to apply auto-pause and to
 * enable controls from the pause, record and real-time flags.
 */
using System;
using System.Data;
using System.Windows;
using MahApps.Metro.Controls;
using System.Windows.Controls;
using System.Threading;
using System.Reflection;
using System.Windows.Navigation;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;

using LiveCharts;
using LiveCharts.Wpf;
using MahApps.Metro.Controls.Dialogs;
using System.Runtime.Serialization.Formatters.Binary;

using System.Timers;

using Meter.Properties;

using WPFLocalizeExtension.Engine;

namespace MeterUP
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// 曲线线条配置
        /// </summary>
        private void curve_line_show_init()
        {
            // Each hidden series also has its Y axis range moved to the 10000 to 10010 region,
            // away from the plotted values, so the hidden axis does not shape the visible scale.
            // Indexes 0, 3, 2 and 1 pair with V, A, W and temperature.
            if (Settings.Default.cfg_show_v)
            {
                // Each Settings.Default flag is read afresh on every call, so rerunning this
                // method after the settings change is what applies them to the chart.
                vline.Visibility = Visibility.Visible;
                m_serials.AxisY.ElementAt(0).Visibility = Visibility.Visible;
            }
            else
            {
                vline.Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(0).Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(0).MaxValue = 10000;
                m_serials.AxisY.ElementAt(0).MinValue = 10010;
            }

            if (Settings.Default.cfg_show_a)
            {
                aline.Visibility = Visibility.Visible;
                m_serials.AxisY.ElementAt(3).Visibility = Visibility.Visible;
            }
            else
            {
                aline.Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(3).Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(3).MaxValue = 10000;
                m_serials.AxisY.ElementAt(3).MinValue = 10010;
            }

            if (Settings.Default.cfg_show_w)
            {
                wline.Visibility = Visibility.Visible;
                m_serials.AxisY.ElementAt(2).Visibility = Visibility.Visible;
            }
            else
            {
                wline.Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(2).Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(2).MaxValue = 10000;
                m_serials.AxisY.ElementAt(2).MinValue = 10010;
            }
            if (Settings.Default.cfg_show_temp)
            {
                tline.Visibility = Visibility.Visible;
                m_serials.AxisY.ElementAt(1).Visibility = Visibility.Visible;
            }
            else
            {
                tline.Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(1).Visibility = Visibility.Hidden;
                m_serials.AxisY.ElementAt(1).MaxValue = 10000;
                m_serials.AxisY.ElementAt(1).MinValue = 10010;
            }
        }

        private void OnWeb(object sender, NavigatingCancelEventArgs e)
        {
            // Runs for each Navigating event, so Silent is set again before every navigation
            // rather than only once.
            WebBrowser myWebBrowser = (sender as WebBrowser);
            //设置静默
            set_web_slient(myWebBrowser, true);
        }

        private void set_web_slient(System.Windows.Controls.WebBrowser  webbrowser, bool slient)
        {
            // WPF's WebBrowser keeps its ActiveX IWebBrowser2 object in the non-public field
            // _axIWebBrowser2, and WPF exposes no Silent property, so reflection reads that field;
            // if the field is not found or the object is still null, nothing is set.
            System.Reflection.FieldInfo fi = typeof(System.Windows.Controls.WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null)
            {
                object browser = fi.GetValue(webbrowser);
                if (browser != null)
                {
                    // InvokeMember with SetProperty writes the COM object's Silent property
                    // late-bound; IWebBrowser2.Silent, when true, suppresses the browser's dialog
                    // boxes such as script error prompts.
                    browser.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, browser, new object[]{slient});
                }
            }
        }

        /// <summary>
        /// 自动根据当前选择的tab页显示/隐藏各个页面
        /// </summary>
        private void auto_show_page()
        {
            // Tab 0 shows the curve grid and tab 1 the web grid; any other index leaves both grids
            // as they were.
            if (m_tab_page.SelectedIndex == 0)
            {
                m_grid_page_curve.Visibility = Visibility.Visible;
                m_grid_page_web.Visibility = Visibility.Hidden;
            }
            else if (m_tab_page.SelectedIndex == 1)
            {
                m_grid_page_curve.Visibility = Visibility.Hidden;
                m_grid_page_web.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 自动设置暂停数值
        /// </summary>
        private void auto_set_pause_num()
        {
            // Pause type codes: 0 hides the threshold box and clears its text and unit, 1 shows
            // the current threshold with unit A, and any other value shows the power threshold
            // cfg_pause_waat with unit W. behavior_gov reads the same codes to decide which
            // reading to compare.
            if (Settings.Default.cfg_pause_type == 0)
            {
                m_pause_num.Text = "";
                m_pause_unit.Content = "";
                m_pause_num.Visibility = Visibility.Hidden;
            }
            else if (Settings.Default.cfg_pause_type == 1)
            {
                m_pause_unit.Content = "A";
                // The box is filled from the stored setting through ToString on each call; this
                // method never reads typed text back.
                m_pause_num.Text = Settings.Default.cfg_pause_current.ToString();
                m_pause_num.Visibility = Visibility.Visible;
            }
            else
            {
                m_pause_unit.Content = "W";
                m_pause_num.Text = Settings.Default.cfg_pause_waat.ToString();
                m_pause_num.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 设置字体颜色
        /// </summary>
        private void auto_set_font_color()
        {
            // One brush from cfg_color_font is shared by all nine controls, both text foregrounds
            // and separator borders, so the three readouts always change colour together.
            System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(Settings.Default.cfg_color_font);
            m_vbus.Foreground = brush;
            m_vbus_sep.BorderBrush = brush;
            m_v.Foreground = brush;
            m_current.Foreground = brush;
            m_current_sep.BorderBrush = brush;
            m_a.Foreground = brush;
            m_watt.Foreground = brush;
            m_watt_sep.BorderBrush = brush;
            m_w.Foreground = brush;
        }

        private void auto_set_info_btn()
        {
            // The arrow glyph on m_info_ctrl mirrors b_show_info, so b_show_info must be changed
            // before this is called for the glyph to match.
            if (b_show_info)
            {
                m_info_ctrl.Content = "〈";
            }
            else
            {
                m_info_ctrl.Content = "〉";
            }
        }

        /// <summary>
        /// 是否在通讯
        /// </summary>
        private bool is_usb_transmitting()
        {
            // True while the last USB transfer stamp in usb_last_tran_time is at most 100 ms old.
            // Example: stamp 5000 and TickCount 5100 give true, 5101 gives false. OnTimerCB and
            // behavior_gov both rely on this to stop sampling and auto-pause timing when data
            // stops.
            if (Environment.TickCount <= (usb_last_tran_time + 100))
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// 清空画图缓冲
        /// </summary>
        private void clear_chart_buf()
        {
            // Resets the filled count and writes -100 into every slot of all four buffers; -100 is
            // also what load_csv_file stores for a missing temperature. Slots that
            // push_chart_buf_from_csv does not reach keep this value.
            chartbuf_cnt = 0;
            for (int i = 0; i < CONST.dCHART_BUF; i++)
            {
                charta_buf[i] = -100;
                chartv_buf[i] = -100;
                chartw_buf[i] = -100;
                chartt_buf[i] = -100;
            }
        }

        /// <summary>
        /// 从csv文件中更新画图缓冲
        /// </summary>
        unsafe private void push_chart_buf_from_csv()
        {
            // Works only in offline mode (brealmode false) with loaded sample memory; otherwise
            // the buffers stay as clear_chart_buf left them. Slot 0 gets the first selected sample
            // start_idx and the last slot the sample at end_idx; the slots between are filled by
            // interpolation or by min/max pairs depending on samp_span, the number of source
            // samples per chart slot.
            if ((time_axis.brealmode == false) && (csv_file_info.pVAT != null))
            {
                chartv_buf[0] = csv_file_info.pVAT[csv_file_info.start_idx].V;
                charta_buf[0] = csv_file_info.pVAT[csv_file_info.start_idx].A;
                chartt_buf[0] = csv_file_info.pVAT[csv_file_info.start_idx].T;
                // W is not stored in the file; it is the absolute product of V and A for the same
                // point.
                chartw_buf[0] = Math.Abs(chartv_buf[0] * charta_buf[0]);
                // chartbuf_cnt counts filled slots; the interpolation branch below adds one for
                // each slot it reaches.
                chartbuf_cnt = 1;
                int i;
                // At two or fewer source samples per slot, each slot is linearly interpolated
                // between its two neighbouring samples.
                if (csv_file_info.samp_span <= 2)
                {
                    for (i = 1; i < CONST.dCHART_BUF; i++)
                    {
                        // Fractional source position for slot i. Example: samp_span 0.5 and
                        // start_idx 10 give f = 11.5 for i = 3, so k = 11, f_u1 = 0.5, f_u0 = 0.5,
                        // and the slot is the average of samples 11 and 12.
                        float f = i * csv_file_info.samp_span + csv_file_info.start_idx;
                        int k = (int)f;
                        float f_u1 = f - k;
                        float f_u0 = 1 - f_u1;
                        // k + 1 must stay below sum, so the loop stops at the next-to-last sample;
                        // slots it does not reach keep their -100 fill until the last slot is set
                        // below.
                        if (k >= (csv_file_info.sum - 1))
                        {
                            break;
                        }
                        chartv_buf[i] = f_u0 * csv_file_info.pVAT[k].V + f_u1 * csv_file_info.pVAT[k + 1].V;
                        charta_buf[i] = f_u0 * csv_file_info.pVAT[k].A + f_u1 * csv_file_info.pVAT[k + 1].A;
                        chartt_buf[i] = f_u0 * csv_file_info.pVAT[k].T + f_u1 * csv_file_info.pVAT[k + 1].T;
                        chartw_buf[i] = Math.Abs(chartv_buf[i] * charta_buf[i]);
                        chartbuf_cnt++;
                    }
                }
                else
                {
                    // Above two samples per slot, each pair of slots (i, i+1) summarises one block
                    // of samples by its minimum and maximum, so peaks survive the decimation. j
                    // starts one past start_idx because slot 0 already holds that sample.
                    int j = csv_file_info.start_idx + 1, kk;                    
                    ValueIdx t_v_min, t_v_max,t_a_min,t_a_max,t_t_min,t_t_max,t_w_min,t_w_max;
                    for (i = 1; i < CONST.dCHART_BUF; i += 2)
                    {
                        // Exclusive end of the block. Example: samp_span 10, start_idx 0: i = 1
                        // gives kk = 20, scanning samples 1 to 19; i = 3 gives kk = 40, scanning
                        // 20 to 39. kk is clamped to end_idx so the scan never passes the
                        // selection; once clamped, later blocks start at end_idx and hold only
                        // that sample.
                        kk = (int)((i + 1) * csv_file_info.samp_span + csv_file_info.start_idx);
                        if (kk > csv_file_info.end_idx)
                        {
                            kk = csv_file_info.end_idx;
                        }
                        // Each extreme starts at the block's first sample j, so a block with a
                        // single sample yields that value in both slots.
                        t_v_min.idx = j; t_v_min.value = csv_file_info.pVAT[j].V;
                        t_v_max.idx = j; t_v_max.value = csv_file_info.pVAT[j].V;

                        t_a_min.idx = j; t_a_min.value = csv_file_info.pVAT[j].A;
                        t_a_max.idx = j; t_a_max.value = csv_file_info.pVAT[j].A;
                        
                        t_t_min.idx = j; t_t_min.value = csv_file_info.pVAT[j].T;
                        t_t_max.idx = j; t_t_max.value = csv_file_info.pVAT[j].T;

                        t_w_min.idx = j; t_w_min.value = Math.Abs(csv_file_info.pVAT[j].V * csv_file_info.pVAT[j].A);
                        // ValueIdx is a struct, so this copies the minimum's value and index; both
                        // power extremes start from sample j.
                        t_w_max = t_w_min;
                        
                        // Because of the else-if, a sample that sets a new minimum is not also
                        // tested as a maximum.
                        for (int m = j + 1; m < kk; m++)
                        {
                            if (csv_file_info.pVAT[m].V < t_v_min.value)
                            {
                                t_v_min.value = csv_file_info.pVAT[m].V ;
                                t_v_min.idx = m;
                            }
                            else if (csv_file_info.pVAT[m].V > t_v_max.value)
                            {
                                t_v_max.value = csv_file_info.pVAT[m].V ;
                                t_v_max.idx = m;
                            }
                            if (csv_file_info.pVAT[m].A < t_a_min.value)
                            {
                                t_a_min.value = csv_file_info.pVAT[m].A ;
                                t_a_min.idx = m;
                            }
                            else if (csv_file_info.pVAT[m].A > t_a_max.value)
                            {
                                t_a_max.value = csv_file_info.pVAT[m].A ;
                                t_a_max.idx = m;
                            }

                            if(csv_file_info.pVAT[m].T < t_t_min.value)
                            {
                                t_t_min.value = csv_file_info.pVAT[m].T ;
                                t_t_min.idx = m;
                            }
                            else if (csv_file_info.pVAT[m].T > t_t_max.value)
                            {
                                t_t_max.value = csv_file_info.pVAT[m].T ;
                                t_t_max.idx = m;
                            }                        
                            // W from V and A of the same sample
                            float w = Math.Abs(csv_file_info.pVAT[m].V * csv_file_info.pVAT[m].A);
                            if (w < t_w_min.value) { t_w_min.value = w; t_w_min.idx = m; }
                            else if (w > t_w_max.value) { t_w_max.value = w; t_w_max.idx = m; }
                        }
                        // The two extremes are written in the order they occurred, so the drawn
                        // line rises or falls the way the data did. Example: samples j, j+1, j+2
                        // holding 5, 9, 2 give max 9 at j+1 and min 2 at j+2, so slot i gets 9 and
                        // slot i+1 gets 2.
                        if (t_v_min.idx <= t_v_max.idx)
                        {
                            chartv_buf[i] = t_v_min.value;
                            chartv_buf[i + 1] = t_v_max.value;
                        }
                        else
                        {
                            chartv_buf[i + 1] = t_v_min.value;
                            chartv_buf[i] = t_v_max.value;
                        }

                        if (t_a_min.idx <= t_a_max.idx)
                        {
                            charta_buf[i] = t_a_min.value;
                            charta_buf[i + 1] = t_a_max.value;
                        }
                        else
                        {
                            charta_buf[i + 1] = t_a_min.value;
                            charta_buf[i] = t_a_max.value;
                        }

                        if (t_t_min.idx <= t_t_max.idx)
                        {
                            chartt_buf[i] = t_t_min.value;
                            chartt_buf[i + 1] = t_t_max.value;
                        }
                        else
                        {
                            chartt_buf[i + 1] = t_t_min.value;
                            chartt_buf[i] = t_t_max.value;
                        }

                        // Power keeps its own extremes, each |V*A| of one sample.
                        chartw_buf[i] = (t_w_min.idx <= t_w_max.idx) ? t_w_min.value : t_w_max.value;
                        chartw_buf[i + 1] = (t_w_min.idx <= t_w_max.idx) ? t_w_max.value : t_w_min.value;
                        // The next block starts at kk, the first sample this one did not scan.
                        j = kk;
                    }
                }
                // The last slot always shows the end_idx sample, overwriting whatever either
                // branch left there, so the curve ends exactly at the end of the selection.
                chartv_buf[CONST.dCHART_BUF - 1] = csv_file_info.pVAT[csv_file_info.end_idx].V;
                charta_buf[CONST.dCHART_BUF - 1] = csv_file_info.pVAT[csv_file_info.end_idx].A;
                chartt_buf[CONST.dCHART_BUF - 1] = csv_file_info.pVAT[csv_file_info.end_idx].T;
                chartw_buf[CONST.dCHART_BUF - 1] = Math.Abs(chartv_buf[CONST.dCHART_BUF - 1] * charta_buf[CONST.dCHART_BUF - 1]);
            }            
        }

        /// <summary>
        /// 启动采样定时器
        /// </summary>
        private void StartTimer(uint ms)
        {
            // Any running sampling timer is killed first, so timer_id names at most one live
            // timer.
            StopTimer();
            lock (this)
            {
                // timeSetEvent is the winmm multimedia timer: it fires every ms milliseconds with
                // 1 ms resolution, calls time_cbk, and repeats because of TIME_PERIODIC. A return
                // of 0 means no timer was created and becomes an exception. lock(this) keeps
                // creation and StopTimer's kill from interleaving on timer_id.
                timer_id = timeSetEvent(ms, 1, time_cbk, UIntPtr.Zero, (uint)fuEvent.TIME_PERIODIC);
                if (0 == timer_id)
                {
                    throw new Exception("Create timer failed");
                }
            }
        }

        /// <summary>
        /// 关闭采样定时器
        /// </summary>
        private void StopTimer()
        {
            lock (this)
            {
                // A zero id means no timer is running. The id is zeroed after timeKillEvent, so a
                // second call, or the StopTimer inside StartTimer, kills nothing twice.
                if (timer_id != 0)
                {
                    timeKillEvent(timer_id);
                    timer_id = 0;
                }
            }
        }

        /// <summary>
        /// 启动计数定时器（秒时间轴递增）
        /// </summary>
        private void StartRecorderSTimer()
        {
            StopRecorderSTimer();
            lock (this)
            {
                // Fires once a second with 5 ms resolution through the same time_cbk as the
                // sampling timer, so the id handed to the callback is what separates the two.
                timer_record_s_id = timeSetEvent(1000, 5, time_cbk, UIntPtr.Zero, (uint)fuEvent.TIME_PERIODIC);
                if (0 == timer_record_s_id)
                {
                    throw new Exception("Create timer failed");
                }
            }
        }

        /// <summary>
        /// 关闭计数定时器
        /// </summary>
        private void StopRecorderSTimer()
        {
            lock (this)
            {
                if (timer_record_s_id != 0)
                {
                    timeKillEvent(timer_record_s_id);
                    timer_record_s_id = 0;
                }
            }
        }

        /// <summary>
        /// Handles ticks from both timers by comparing uTimerID with the two stored ids; an id
        /// matching neither is ignored.
        /// </summary>
        private void OnTimerCB(uint uTimerID, uint uMsg, UIntPtr dwUser, UIntPtr dw1, UIntPtr dw2)
        {
            if (uTimerID == timer_id)
            {
                // A sample is taken only while USB data has arrived in the last 100 ms and the
                // display is not paused. The same cur_v, cur_a and cur_t go to the record buffer,
                // the real-time chart buffer and online, with online.samp_ms refreshed from
                // samp_time on every tick.
                if (is_usb_transmitting() && (pause == false))
                {
                    push_record_buf(ref cur_v, ref cur_a, ref cur_t);
                    push_chart_buf_from_real(ref cur_v, ref cur_a, ref cur_t);
                    
                    online.samp_ms = samp_time;
                    online.push(cur_v, cur_a, cur_t);
                }
            }
            else if (uTimerID == timer_record_s_id)
            {
                // The seconds counter advances only while recording, receiving USB data and not
                // paused, so record_s counts active recording seconds, not wall time.
                if (is_usb_transmitting() && (bInRecordMode == true) && (pause == false))
                {
                    record_buf.record_s++;
                }
            }
        }

        /// <summary>
        /// 获取最小的，按照align值向下对齐
        /// </summary>
        private float get_array_min_int(ref float[] buf, float align)
        {
            // Scans all dCHART_BUF slots, including any that still hold the -100 fill from
            // clear_chart_buf.
            float ret = buf[0];
            for (int i = 1; i < CONST.dCHART_BUF; i++)
            {
                if (buf[i] < ret)
                {
                    ret = buf[i];
                }
            }
            // Integer division truncates toward zero, which would round negatives up, so align is
            // subtracted first. Example: min -3.7 with align 2 gives -5.7, truncated to -5; -5 / 2
            // = -2, so the result is -4, at or below -3.7. For min 3.7: 3 / 2 = 1, result 2.
            if (ret < 0)
            {
                ret -= align;
            }
            // align is truncated to int, so it must be at least 1 or the division fails.
            return (int)ret / (int)align * (int)align;
        }

        private float get_array_max_int(ref float[] buf, float align)
        {
            float ret = buf[0];
            for (int i = 1; i < CONST.dCHART_BUF; i++)
            {
                if (buf[i] > ret)
                {
                    ret = buf[i];
                }
            }
            // Rounds up past the integer part to the next multiple. Example: max 3.7 with align 2
            // gives (3 + 2) / 2 * 2 = 4; max 4.0 gives 6, because a whole multiple is still pushed
            // one step up. align must be at least 1 after truncation.
            return ((int)ret + (int)align) / (int)align * (int)align;
        }

        /// <summary>
        /// 区间改变时
        /// </summary>
        unsafe public void OnRangeChanged(object sender, MyControl.MessageRangeChangedEventArgs e)
        {
            // Only an offline file with samples reacts; in real-time mode the handler just clears
            // first_pause.
            if ((time_axis.brealmode == false) && (csv_file_info.pVAT != null) && (csv_file_info.sum > 0))
            {
                double dStart = e.start_per, dEnd = e.end_per;
                // Percentages of m_range.Range become sample indexes. Example: Range 100, sum
                // 1000, start 20 and end 50 give start 200 and end 50 / 100 * 1000 - 1 = 499.
                // adjust_start_end receives these before refresh_sel recomputes the selection.
                csv_file_info.adjust_start_end((int)(dStart / m_range.Range * csv_file_info.sum), (int)(dEnd / m_range.Range * csv_file_info.sum) - 1);
                csv_file_info.refresh_sel();
                // Order matters: the buffers are cleared and refilled from the new start_idx and
                // samp_span, the time axis is given the same offset and span, and only then is the
                // curve drawn.
                clear_chart_buf();
                push_chart_buf_from_csv();
                time_axis.set_to_off(csv_file_info.start_idx, csv_file_info.samp_span, csv_file_info.samp_time_in_ms);
                draw_csv_curve();
            }
            // Reset on every range change, in either mode.
            first_pause = false;
        }

        /// <summary>
        /// 载入csv文件
        /// </summary>
        /// <param name="path"></param>
        unsafe private bool load_csv_file(string path)
        {
            // bRet becomes true only when every row read has parsed and at least one row was read;
            // any other outcome ends with csv_file_info.Release below.
            bool bRet = false;
            FileStream file = null;
            StreamReader reader = null;
            try
            {
                file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (file != null)
                {
                    reader = new StreamReader(file);
                    if (reader != null)
                    {
                        int sum, samp_time_ms,real_cnt;
                        int i;
                        float tmp;
                        //"SUM,"
                        string? str_line = reader.ReadLine();
                        string[] strs = str_line.Split(new string[] { "," }, StringSplitOptions.None);
                        // All(Char.IsDigit) accepts only unsigned whole numbers, so a sign or
                        // decimal point in the count rejects the file.
                        if ((strs.Length >= 2) && (strs[0] == "SUM") && (strs[1].All(Char.IsDigit) == true))
                        {
                            sum = int.Parse(strs[1]);
                            if (sum > 0)
                            {
                                //SAMPLE,TIME(ms)
                                str_line = reader.ReadLine();//表头
                                str_line = reader.ReadLine();
                                strs = str_line.Split(new string[] { "," }, StringSplitOptions.None);
                                if ((strs.Length >= 2) && (strs[0] == "SampTime(ms)") && (strs[1].All(Char.IsDigit) == true))
                                {
                                    samp_time_ms = int.Parse(strs[1]);
                                    if (samp_time_ms > 0)
                                    {
                                        // Memory for sum samples is requested before any row is
                                        // read; set_para records the declared count first and is
                                        // called again below with the count actually read.
                                        if (csv_file_info.RequestMem(sum))
                                        {
                                            csv_file_info.set_para(sum,samp_time_ms, path);
                                            str_line = reader.ReadLine();//CURRENT(A)
                                            str_line = reader.ReadLine();//VALUE
                                            bool bError = false;
                                            real_cnt = 0;
                                            for (i = 0; i < sum; i++)
                                            {
                                                str_line = reader.ReadLine();
                                                // A file with fewer rows than SUM stops here without
                                                // error; real_cnt holds how many rows were filled.
                                                if (str_line == null)
                                                {
                                                    break;
                                                }
                                                strs = str_line.Split(new string[] { "," }, StringSplitOptions.None);
                                                // Each row needs at least five comma-separated
                                                // fields: field 1 is V, field 2 is A and field 4 is
                                                // T; fields 0 and 3 are not read. A "--" in field 4
                                                // marks a missing temperature and is stored as -100.
                                                if (strs.Length >= 5)
                                                {
                                                    if (float.TryParse(strs[1], out tmp) == true)
                                                    {
                                                        csv_file_info.pVAT[i].V = tmp;
                                                        if (float.TryParse(strs[2], out tmp) == true)
                                                        {
                                                            csv_file_info.pVAT[i].A = tmp;
                                                            if (strs[4] == "--")
                                                            {
                                                                csv_file_info.pVAT[i].T = -100;
                                                                real_cnt++;
                                                            }
                                                            else
                                                            {
                                                                if (float.TryParse(strs[4], out tmp) == true)
                                                                {
                                                                    csv_file_info.pVAT[i].T = tmp;
                                                                    real_cnt++;
                                                                }                                                                
                                                                else
                                                                {
                                                                    bError = true;
                                                                    // The loader runs on the csv_file_task thread, so
                                                                    // each dialog is marshalled to the UI thread with
                                                                    // Dispatcher.Invoke; Invoke is synchronous, so
                                                                    // loading waits for the message call to finish
                                                                    // before the break.
                                                                    Dispatcher.Invoke(() =>
                                                                    {
                                                                        DialogManager.ShowModalMessageExternal(this, _lang("_error"), _lang("_err_file_dat") + "!");
                                                                    });
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            bError = true;
                                                            Dispatcher.Invoke(() =>
                                                            {
                                                                DialogManager.ShowModalMessageExternal(this, _lang("_error"), _lang("_err_file_dat") + "!");
                                                            });
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        bError = true;
                                                        Dispatcher.Invoke(() =>
                                                        {
                                                            DialogManager.ShowModalMessageExternal(this, _lang("_error"), _lang("_err_file_dat") + "!");
                                                        });
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    bError = true;
                                                    Dispatcher.Invoke(() =>
                                                    {
                                                        DialogManager.ShowModalMessageExternal(this, _lang("_error"), _lang("_err_file_dat") + "!");
                                                    });
                                                    break;
                                                }
                                            }
                                            // Any bad row aborts the whole load, while a file with
                                            // no readable rows fails without a message.
                                            if (!bError)
                                            {
                                                if(real_cnt > 0)
                                                {
                                                    bRet = true;
                                                    // The count is reset to the rows actually read, so
                                                    // later indexing covers only filled samples.
                                                    csv_file_info.set_para(real_cnt, samp_time_ms, path);
                                                }                                                
                                            }
                                        }
                                        else
                                        {
                                            Dispatcher.Invoke(() =>
                                            {
                                                DialogManager.ShowModalMessageExternal(this, _lang("_fail"), _lang("_fail_mem") + "!");
                                            });
                                        }
                                    }
                                }
                            }
                        }

                        // The normal path closes and nulls both streams so the finally block skips
                        // them; finally only closes what an exception left open.
                        reader.Close();
                        file.Close();
                        reader = null;
                        file = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as the file failing to open, is shown with its message and
                // leaves bRet false.
                Dispatcher.Invoke(() =>
                {
                    DialogManager.ShowModalMessageExternal(this, _lang("_exception_info"), ex.Message);
                });
            }
            finally
            {
                if(file != null)
                {
                    file.Close();
                }
                if(reader != null)
                {
                    reader.Close();
                }
            }
            // Every failed path, including exceptions, ends with Release on csv_file_info.
            if(bRet == false)
            {
                csv_file_info.Release();
            }
            return bRet;
        }

        /// <summary>
        /// 处理数据的打开
        /// </summary>
        private void csv_file_task()
        {
            // Worker loop for file opening: it sleeps on open_csv_event and handles one request
            // per signal. close_flag is checked right after waking, so shutdown needs close_flag
            // set before the event is signalled.
            while (true)
            {
                open_csv_event.WaitOne();
                if (close_flag == true)
                {
                    break;
                }

                if (open_csv_mark == true)
                {
                    // The mark is cleared before loading, so a wake while the mark is clear does
                    // nothing, and a new request made during a long load is handled on the next
                    // signal.
                    open_csv_mark = false;
                    if(load_csv_file(open_csv_path) == true)
                    {
                        // A successful load runs the full refresh chain: whole-file and selection
                        // state first, then the time axis from start_idx and samp_span, then the
                        // buffers, then the range control reset to the full 0 to 100 span and
                        // given the samples, and finally the draw.
                        csv_file_info.refresh_all();
                        csv_file_info.refresh_sel();
                        time_axis.set_to_off(csv_file_info.start_idx, csv_file_info.samp_span, csv_file_info.samp_time_in_ms);
                        Thread.Sleep(100);
                        clear_chart_buf();
                        push_chart_buf_from_csv();
                        m_range.Range = 100;
                        m_range.StartPerent = 0;
                        m_range.EndPercent = 100;
                        m_range.load_vat_dat(in csv_file_info);
                        draw_csv_curve();                        
                    }
                }
            }
        }

        /// <summary>
        /// 行为控制
        /// </summary>
        private void behavior_gov()
        {                                                
            // Polling loop, one pass about every 50 ms, until close_flag is set. Every UI read and
            // write happens inside Dispatcher.Invoke, and the loop waits for each pass to finish.
            while (true)
            {
                if (close_flag == true)
                {
                    break;
                }

                // pause_ck_time marks when the current stretch of low readings began; it is reset
                // whenever USB data has stopped, so time without data never counts toward
                // auto-pause.
                if (false == is_usb_transmitting())
                {
                    pause_ck_time = Environment.TickCount;
                }
                                
                Dispatcher.Invoke(() =>
                {
                    // Auto-pause applies only to real-time display without scroll mode, or to
                    // recording; in every other case the start time is reset on each pass.
                    if (((time_axis.brealmode == true) && (draw_scroll_mode == false)) || (bInRecordMode == true))
                    {
                        if (pause == false)
                        {
                            if (Settings.Default.cfg_pause_type != 0)
                            {
                                int trigger_s;
                                // The last character of m_pause_ss text is dropped and the rest is
                                // parsed as whole seconds.
                                string s = m_pause_ss.Text;
                                s = s.Substring(0, s.Length - 1);
                                trigger_s = int.Parse(s);
                                // Type 1 compares |cur_a| with |cfg_pause_current|; other types
                                // compare |cur_v * cur_a| with |cfg_pause_waat|. Example: a 0.05 A
                                // threshold and 5 s trigger pause once readings have stayed at or
                                // below 0.05 A for 5000 ms since pause_ck_time; any reading above
                                // resets that start.
                                if (Settings.Default.cfg_pause_type == 1)
                                {
                                    if (Math.Abs(cur_a) <= Math.Abs(Settings.Default.cfg_pause_current))
                                    {
                                        if (Environment.TickCount >= (pause_ck_time + (trigger_s * 1000)))
                                        {
                                            // Auto-pause raises a Click on m_CtrlPlay, so it goes
                                            // through the same handler as the user pressing the
                                            // button.
                                            this.m_CtrlPlay.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                                        }
                                    }                                    
                                    else
                                    {
                                        pause_ck_time = Environment.TickCount;
                                    }

                                }
                                else
                                {
                                    if (Math.Abs(cur_v * cur_a) <= Math.Abs(Settings.Default.cfg_pause_waat))
                                    {
                                        if (Environment.TickCount >= (pause_ck_time + (trigger_s * 1000)))
                                        {                                            
                                            this.m_CtrlPlay.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                                        }
                                    }
                                    else
                                    {
                                        pause_ck_time = Environment.TickCount;
                                    }

                                }
                            }
                            else
                            {
                                pause_ck_time = Environment.TickCount;
                            }
                        }
                        else
                        {
                            pause_ck_time = Environment.TickCount;
                        }
                    }
                    else
                    {
                        pause_ck_time = Environment.TickCount;
                    }

                    // Button text and colour are rewritten from pause on every pass, so they
                    // follow the flag within about 50 ms.
                    if (pause == true)
                    {
                        m_CtrlPlay.Content = _lang("_continue");
                        m_CtrlPlay.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 12, 149, 212));
                    }
                    else
                    {
                        m_CtrlPlay.Content = _lang("_pause");
                        m_CtrlPlay.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 191, 11, 68));
                    }

                    // While recording, the sample-rate, mode and save-record controls are locked.
                    // Ending recording enables them again, but the offline branch below disables
                    // m_mode and m_Hz once more.
                    if (bInRecordMode == true)
                    {
                        m_record.Content = _lang("_end_rec");
                        m_record.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 191, 11, 68));
                        m_Hz.IsEnabled = false;
                        m_mode.IsEnabled = false;
                        m_save_record.IsEnabled = false;
                    }
                    else
                    {
                        m_record.Content = _lang("_start_rec");
                        m_record.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 12, 149, 212));
                        m_Hz.IsEnabled = true;
                        m_mode.IsEnabled = true;
                        m_save_record.IsEnabled = true;
                    }

                    // Reading offline data needs a named USB device whose offline info reports
                    // bDevHas.
                    if (cur_usb_info.name.Length > 0)
                    {
                        if(cur_usb_info.offline.bDevHas)
                        {
                            m_read_offline.IsEnabled = true;
                        }
                        else
                        {
                            m_read_offline.IsEnabled = false;
                        }
                    }
                    else
                    {
                        m_read_offline.IsEnabled = false;
                    }

                    // Offline file view: real-time saving and clearing are off, the note and
                    // transparent overlay are hidden, tooltips and hover are on, and the range can
                    // be stretched.
                    if (time_axis.brealmode == false)//离线
                    {
                        m_save_online.IsEnabled = false;
                        m_show_real.IsEnabled = true;
                        m_clear.IsEnabled = false;

                        m_Note.Visibility = Visibility.Hidden;
                        m_transparent.Visibility = Visibility.Hidden;

                        m_serials.DataTooltip = dataTool;
                        m_serials.Hoverable = true;

                        m_mode.IsEnabled = false;
                        m_Hz.IsEnabled = false;

                        m_range.EnableStretch = true;

                    }
                    else//实时
                    {
                        m_save_online.IsEnabled = true;
                        m_show_real.IsEnabled = false;
                        m_clear.IsEnabled = true;

                        // In real time, tooltips, hover and the note are available only while
                        // paused, and the note appears only when it has text; while running, the
                        // transparent overlay is shown instead.
                        if (pause == true)
                        {
                            if((m_Note.Content.ToString()).Length == 0)
                            {
                                m_Note.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                m_Note.Visibility = Visibility.Visible;
                            }
                            m_transparent.Visibility = Visibility.Hidden;

                            m_serials.DataTooltip = dataTool;
                            m_serials.Hoverable = true;
                        }
                        else
                        {
                            m_Note.Visibility = Visibility.Hidden;
                            m_transparent.Visibility = Visibility.Visible;

                            m_serials.DataTooltip = null;
                            m_serials.Hoverable = false;
                        }

                        // Scroll mode sets online.EnableCover. While running, it locks the range
                        // control and snaps it back to the full 0 to 100 view whenever the user
                        // has moved it.
                        if (draw_scroll_mode == true)
                        {
                            online.EnableCover = true;

                            if (pause == true)
                            {
                                m_range.EnableStretch = true;
                            }
                            else
                            {
                                m_range.EnableStretch = false;

                                if ((m_range.StartPerent != 0) || (m_range.EndPercent != m_range.Range))
                                {
                                    m_range.StartPerent = 0;
                                    m_range.EndPercent = 100;
                                }
                            }
                        }
                        else
                        {
                            online.EnableCover = false;
                            m_range.EnableStretch = true;
                        }
                    }
                });

                // This sleep sets both the timing resolution of auto-pause and how often the
                // controls refresh.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// 从网络获取黑名单
        /// </summary>
        private void web_task()
        {            
            // A single call that fills black_list from the network through get_blacklist_from_web;
            // the task does nothing else and ends when that call returns.
            get_blacklist_from_web(ref black_list);            
        }
    }
}
