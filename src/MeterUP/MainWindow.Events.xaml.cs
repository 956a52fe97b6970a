/*
 * Handles the window's controls. Most handlers set shared fields or signal events that the timer
 * and worker threads act on: samp_time, pause, bInRecordMode, record_save_mark, open_csv_mark and
 * the event handles. Some handlers change chart colours or settings directly. OnClosing shuts down
 * in order: it sets the flag, wakes the waiting threads, stops the timers, and only then releases
 * native memory and exits the process.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Meter.Properties;
using Microsoft.Win32;
using WPFLocalizeExtension.Engine;

namespace MeterUP
{
    /// <summary>
    /// 界面控件的事件
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// 采样率：100、10、1 个/秒，然后 2、5、10、100 秒一个
        /// </summary>
        private void OnHzChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected index picks the interval in ms. For example, index 0 gives 10 ms (100
            // samples per second), and index 3 gives one sample every 2000 ms.
            long[] ms = { 10, 100, 1000, 2000, 5000, 10000, 100000 };
            samp_time = ms[m_Hz.SelectedIndex];
            StartTimer((uint)samp_time);
        }

        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            draw_scroll_mode = (m_mode.SelectedIndex == 0);
        }

        private void OnPlay(object sender, RoutedEventArgs e)
        {
            pause = !pause;
            if (pause)
            {
                // first_pause is set only when entering pause, not when leaving it.
                first_pause = true;
            }
        }

        private void OnRecord(object sender, RoutedEventArgs e)
        {
            if (bInRecordMode)
            {
                // Stopping leaves the cache file as it is, so the recording can still be saved
                // afterwards.
                bInRecordMode = false;
                return;
            }
            record_buf.buf1_cnt = 0;
            record_buf.buf2_cnt = 0;
            record_buf.all_cnt = 0;
            // record_task expects the sampler to start in buf1.
            record_buf.sel_buf1 = true;
            record_buf.record_s = 0;
            // The writer is flushed before the file is truncated. Otherwise text still held in its
            // buffer would be written after the truncation.
            record_writer.Flush();
            record_fs.SetLength(0);
            bInRecordMode = true;
        }

        private void OnSaveRecord(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "csv|*.csv" };
            if (dlg.ShowDialog() == true)
            {
                record_save_path = dlg.FileName;
                // The save itself is done by record_task on its next 100 ms pass.
                record_save_mark = true;
            }
        }

        private void OnSaveOnline(object sender, RoutedEventArgs e)
        {
            save_online_file();
        }

        private void OnReadOffline(object sender, RoutedEventArgs e)
        {
            // Wakes the thread waiting on eventread to read the offline records.
            eventread.Set();
        }

        private void OnOpenCsv(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "csv|*.csv" };
            if (dlg.ShowDialog() == true)
            {
                // The file is checked here on the UI thread. Only a valid path is passed on
                // through open_csv_path and open_csv_event.
                if (CSV_File_Check(dlg.FileName))
                {
                    open_csv_path = dlg.FileName;
                    open_csv_mark = true;
                    open_csv_event.Set();
                }
                else
                {
                    this.ShowModalMessageExternal(_lang("_error"), _lang("_err_file_dat"));
                }
            }
        }

        private void OnExportCsv(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "csv|*.csv" };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    export_csv(dlg.FileName);
                    this.ShowModalMessageExternal(_lang("_save_ok"), dlg.FileName);
                }
                catch (Exception ex)
                {
                    this.ShowModalMessageExternal(_lang("_exception_info"), ex.Message);
                }
            }
        }

        /// <summary>
        /// 回到实时显示
        /// </summary>
        private void OnShowReal(object sender, RoutedEventArgs e)
        {
            time_axis.brealmode = true;
            // The native records of the open file are freed when the view goes back to live data.
            csv_file_info.Release();
            m_range.clear_csv_dat();
            clear_chart_buf();
        }

        /// <summary>
        /// 实时数据重新开始，内存不释放（定时器和曲线线程还在读）
        /// </summary>
        private void OnClear(object sender, RoutedEventArgs e)
        {
            // head is left unchanged, so the next push starts a fresh sequence at the current
            // head.
            online.Cnt = 0;
            online.CoverSum = 0;
            clear_chart_buf();
            m_range.clear_buf_dat();
        }

        private void OnInfoCtrl(object sender, RoutedEventArgs e)
        {
            b_show_info = !b_show_info;
            auto_set_info_btn();
            m_info_panel.Visibility = b_show_info ? Visibility.Visible : Visibility.Collapsed;
            // Hidden, rather than Collapsed, keeps the space that m_Max takes up in the layout.
            m_Max.Visibility = b_show_info ? Visibility.Hidden : Visibility.Visible;
        }

        private void OnTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab changes are ignored until window_ok is set.
            if (window_ok)
            {
                auto_show_page();
            }
        }

        private void OnPauseTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            auto_set_pause_num();
        }

        private void OnPauseNumChanged(object sender, TextChangedEventArgs e)
        {
            float num;
            if (float.TryParse(m_pause_num.Text, out num))
            {
                // The text is stored as a current limit only for pause type 1, and as a power
                // limit only for type 2. For other types, or for text that does not parse, nothing
                // is stored.
                if (Settings.Default.cfg_pause_type == 1)
                {
                    Settings.Default.cfg_pause_current = num;
                }
                else if (Settings.Default.cfg_pause_type == 2)
                {
                    Settings.Default.cfg_pause_waat = num;
                }
            }
        }

        /// <summary>
        /// 颜色：曲线、Y轴（0 V，1 温度，2 W，3 A）、区间条、读数背景；或字体颜色
        /// </summary>
        private void OnColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            // A cleared colour (null) falls back to black.
            SolidColorBrush brush = new SolidColorBrush(e.NewValue ?? Colors.Black);
            if (sender == m_color_V)
            {
                vline.Stroke = brush;
                // The Y axes are looked up by position, so each colour must match its axis index:
                // 0 V, 1 temperature, 2 W, 3 A.
                m_serials.AxisY.ElementAt(0).Foreground = brush;
                m_range.ColorV = brush;
                m_v.Background = brush;
            }
            else if (sender == m_color_A)
            {
                aline.Stroke = brush;
                m_serials.AxisY.ElementAt(3).Foreground = brush;
                m_range.ColorA = brush;
                m_a.Background = brush;
            }
            else if (sender == m_color_W)
            {
                wline.Stroke = brush;
                m_serials.AxisY.ElementAt(2).Foreground = brush;
                m_range.ColorW = brush;
                m_w.Background = brush;
            }
            else if (sender == m_color_T)
            {
                tline.Stroke = brush;
                m_serials.AxisY.ElementAt(1).Foreground = brush;
                m_range.ColorT = brush;
            }
            else
            {
                auto_set_font_color();
            }
            // The range bar is redrawn after every change, including a font colour change.
            m_range.redraw();
        }

        private void OnShowToggled(object sender, RoutedEventArgs e)
        {
            curve_line_show_init();
            m_range.ShowV = Settings.Default.cfg_show_v;
            m_range.ShowA = Settings.Default.cfg_show_a;
            m_range.ShowW = Settings.Default.cfg_show_w;
            m_range.ShowT = Settings.Default.cfg_show_temp;
        }

        private void OnLangCns(object sender, RoutedEventArgs e)
        {
            Settings.Default.cfg_lang = 0;
            LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
        }

        private void OnLangEng(object sender, RoutedEventArgs e)
        {
            Settings.Default.cfg_lang = 1;
            LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>
        /// 关闭：结束全部线程和定时器，保存设置，释放内存后退出进程
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // close_flag is set before the events, so every woken loop exits instead of waiting
            // again.
            close_flag = true;
            Settings.Default.Save();
            eventread.Set();
            open_csv_event.Set();
            eventUpgrade.Set();
            // The timers and the HID thread are stopped before the buffers they use are released
            // below.
            StopTimer();
            StopRecorderSTimer();
            hid.closeStateCheckThread();
            record_writer.Close();
            online.Release();
            offline.Release();
            record_buf.Release();
            csv_file_info.Release();
            // Exit ends the process right away, including any threads that are still running.
            System.Environment.Exit(0);
        }
    }
}
