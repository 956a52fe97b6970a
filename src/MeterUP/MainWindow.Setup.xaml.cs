/*
 * Builds the main window of a meter viewer and holds the serial-number blacklist logic. The
 * constructor runs the setup in a fixed order. It restores the saved language, creates and
 * truncates a cache/temp.csv recording file, fills the option combo boxes and binds controls to
 * Settings.Default. It then builds a chart with four Y axes and four line series, captures the UI
 * synchronization context and starts the worker threads and timers. get_blacklist_from_web fills
 * the shared black_list string and check_prd_in_blacklist searches it. Until a download succeeds,
 * black_list stays empty and every check returns false.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Meter.Properties;


using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Geared;


namespace MeterUP
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MetroWindow
    {

        /// <summary>
        /// Numeric serial lists, one per prefix. Each holds 999999, and u3blacklist also holds
        /// 100477.
        /// </summary>
        uint[] u3blacklist = { 999999, 100477 };
        uint[] a2blacklist = { 999999 };
        uint[] a2lblacklist = { 999999 };
        uint[] a2cblacklist = { 999999 };
        uint[] c4blacklist = { 999999 };
        uint[] u3lblacklist = { 999999 };


        onlineDat online = new onlineDat(0); //online array whith id is 0,so inital it be same on pc.

        bool first_pause = true;
        bool draw_scroll_mode = true;

        /// <summary>
        /// Both calibration buffers are sized by CONST.dCAL_SIZE.
        /// </summary>
        float[] v_cal_buf = new float[CONST.dCAL_SIZE];
        float[] a_cal_buf = new float[CONST.dCAL_SIZE];

        float cur_v = -100.0f;
        float cur_a = -100.0f;
        float cur_t = -100.0f;

        float[] vbuf = new float[CONST.dBUF_SIZE];
        float[] abuf = new float[CONST.dBUF_SIZE];

        #region 图表ring buf
        /// <summary>
        /// The chart* and draw* arrays are paired per quantity (V, A, W, T) and all share the
        /// length CONST.dCHART_BUF.
        /// </summary>
        float[] chartv_buf = new float[CONST.dCHART_BUF];
        float[] charta_buf = new float[CONST.dCHART_BUF];
        float[] chartw_buf = new float[CONST.dCHART_BUF];
        float[] chartt_buf = new float[CONST.dCHART_BUF];

        float[] drawv_buf = new float[CONST.dCHART_BUF];
        float[] drawa_buf = new float[CONST.dCHART_BUF];
        float[] draww_buf = new float[CONST.dCHART_BUF];
        float[] drawt_buf = new float[CONST.dCHART_BUF];
        #endregion

        bool b_show_info = true;
        string record_path = "";    //recording file path
        string record_save_path = "";   //saved recording file path
        /// <summary>
        /// Filled by get_blacklist_from_web with the decoded, uppercased text between the first '{'
        /// and the first '}'. It is read by check_prd_in_blacklist.
        /// </summary>
        string black_list = "";

        RecordBuf record_buf = new RecordBuf(CONST.dRECORD_NUM);
        string open_csv_path = "";
        CSV_Info csv_file_info = new CSV_Info(0, 10, "");

        #region actual 
        /// <summary>
        /// These are static, so timeFunc, a static-capturing lambda, can read time_axis when
        /// converting a chart X index to a clock label.
        /// </summary>
        static long samp_time = 0;
        static TimeAxis time_axis = new TimeAxis();
        static string sup_prd = "Supported model:";
        #endregion

        #region 
        int usb_last_tran_time = -100000;

        LiveCharts.Geared.GLineSeries vline = new LiveCharts.Geared.GLineSeries();
        LiveCharts.Geared.GLineSeries aline = new LiveCharts.Geared.GLineSeries();
        LiveCharts.Geared.GLineSeries wline = new LiveCharts.Geared.GLineSeries();
        LiveCharts.Geared.GLineSeries tline = new LiveCharts.Geared.GLineSeries();

        /// <summary>
        /// The chart values for each series live here. vline, aline, wline and tline point at these
        /// collections through Values in the constructor.
        /// </summary>
        LiveCharts.Geared.GearedValues<float> vcv = new LiveCharts.Geared.GearedValues<float>();
        LiveCharts.Geared.GearedValues<float> acv = new LiveCharts.Geared.GearedValues<float>();
        LiveCharts.Geared.GearedValues<float> wcv = new LiveCharts.Geared.GearedValues<float>();
        LiveCharts.Geared.GearedValues<float> tcv = new LiveCharts.Geared.GearedValues<float>();

        OfflineDat offline = new OfflineDat(1, 0, 352);
        #endregion

        MyHidUsb.USBPac[] usb_receive_buf = new MyHidUsb.USBPac[28];
        MyHidUsb.USBHID hid = new MyHidUsb.USBHID();


        /// <summary>
        /// The letters and ℃ inside the custom format are literal suffixes, so 5.1 with vformatFunc
        /// gives "5.10V" and 36.25 with tformatFunc gives "36.3℃".
        /// </summary>
        Func<double, string> vformatFunc = value => string.Format("{0:0.00V}", value);
        Func<double, string> aformatFunc = value => string.Format("{0:0.00A}", value);
        Func<double, string> wformatFunc = value => string.Format("{0:0.00W}", value);
        Func<double, string> tformatFunc = value => string.Format("{0:0.0℃}", value);
        /// <summary>
        /// Turns a chart X index into hh:mm:ss.mmm. The total milliseconds are (x*samp_span +
        /// start_samp)*samp_time. For example, x=500, samp_span=2, start_samp=100 and samp_time=10
        /// give 11000 ms, which is 11 s and prints "00:00:11.000". A total of 3725000 ms gives
        /// "01:02:05.000".
        /// </summary>
        Func<double, string> timeFunc = x => string.Format("{0:00}:{1:00}:{2:00}.{3:000}",
                                                           (int)(((float)x * time_axis.samp_span + time_axis.start_samp) * time_axis.samp_time / 1000f) / 3600,
                                                           (int)(((float)x * time_axis.samp_span + time_axis.start_samp) * time_axis.samp_time / 1000f) % 3600 / 60,
                                                           (int)(((float)x * time_axis.samp_span + time_axis.start_samp) * time_axis.samp_time / 1000f) % 60,
                                                           (int)(((float)x * time_axis.samp_span + time_axis.start_samp) * time_axis.samp_time) % 1000
                                                           );

        public MainWindow()
        {
            // sup_prd is static, so this text is appended on every construction of MainWindow.
            sup_prd += _lang("_support");
            sup_prd += ":A2 A2L A2C U3 U3L C4 C4L C5 C5L";
            // Every named control touched below (web, lang_cns, m_Hz, m_serials and so on) only
            // exists after InitializeComponent, so nothing that uses them may move above this
            // call.
            InitializeComponent();

            web.Source = new Uri(Settings.Default.cfg_note_uri);

            // A cfg_lang of 0 selects zh-CN and any other value selects en-US. The matching radio
            // item is checked so the menu agrees with the culture applied.
            if (Settings.Default.cfg_lang == 0) //cns
            {
                lang_cns.IsChecked = true;
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
            }
            else
            {
                lang_eng.IsChecked = true;
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            }
            time_cbk = new TimerCallback(OnTimerCB);
            SeriesCollection = new SeriesCollection();

            DataContext = this;

            // The recording file is always <base directory>cache\temp.csv. The folder is created
            // if missing, and the file is created empty if absent.
            record_path = AppDomain.CurrentDomain.BaseDirectory;
            record_path += "cache";
            m_record_info.Content = "";
            m_record_info.Visibility = Visibility.Hidden;
            m_real_info.Content = "";
            m_real_info.Visibility = Visibility.Hidden;

            try
            {
                if (Directory.Exists(record_path) == true)     //cache dir exists
                {
                    record_path += "\\temp.csv";
                    if (File.Exists(record_path) == false)       //check temp file exist
                    {
                        FileStream h = new FileStream(record_path, FileMode.Create);//new file for record buffer
                        h.Close();
                    }
                }
                else       //dir does not exist
                {
                    DirectoryInfo di = new DirectoryInfo(record_path);//创建文件夹目录
                    di.Create();
                    record_path += "\\temp.csv";
                    FileStream h = new FileStream(record_path, FileMode.Create);//new file for record buffer
                    h.Close();
                }
            }
            catch (System.Exception x1)      //catch exception
            {
                offline.Release();
                record_buf.Release();
                MessageBox.Show(x1.Message);
                System.Environment.Exit(0);
            }

            try
            {
                // The file is opened for read/write while other readers may still open it.
                // SetLength(0) discards whatever the last session left, so each start begins with
                // an empty recording.
                record_fs = new FileStream(record_path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                if (record_fs != null)
                {
                    record_fs.SetLength(0);
                    record_writer = new StreamWriter(record_fs);
                }
            }
            catch (System.Exception x1)        //catch exception
            {
                if (record_fs != null)
                {
                    record_fs.Close();
                }
                if (record_writer != null)
                {
                    record_writer.Close();
                }
                online.Release();
                offline.Release();
                record_buf.Release();
                MessageBox.Show(x1.Message);
                System.Environment.Exit(0);
            }



            m_Max.Visibility = Visibility.Hidden;

            // There are seven rate entries, and index 0 (100 Samples/s) is the startup choice.
            m_Hz.Items.Add("100 Samples/s");
            m_Hz.Items.Add("10  Samples/s");
            m_Hz.Items.Add("1   Sample /s");
            m_Hz.Items.Add("2s   / Sample");
            m_Hz.Items.Add("5s   / Sample");
            m_Hz.Items.Add("10s  / Sample");
            m_Hz.Items.Add("100s / Sample");
            m_Hz.SelectedIndex = 0;
            m_mode.SelectedIndex = 0;

            // The twelve entries run from 1s to 60s. They must be added before the binding below,
            // because cfg_pause_time_ss stores the index rather than seconds. For example, index 5
            // shows "10s".
            m_pause_ss.Items.Add("1s");
            m_pause_ss.Items.Add("2s");
            m_pause_ss.Items.Add("3s");
            m_pause_ss.Items.Add("4s");
            m_pause_ss.Items.Add("5s");
            m_pause_ss.Items.Add("10s");
            m_pause_ss.Items.Add("15s");
            m_pause_ss.Items.Add("20s");
            m_pause_ss.Items.Add("30s");
            m_pause_ss.Items.Add("40s");
            m_pause_ss.Items.Add("50s");
            m_pause_ss.Items.Add("60s");

            // Binds the show switches first, then the pause and color pickers are bound to their
            // Settings.Default entries.
            switch_init();

            Binding pause_type_binding = new Binding();
            pause_type_binding.Source = Settings.Default;
            pause_type_binding.Path = new PropertyPath("cfg_pause_type");
            m_pause_type.SetBinding(ComboBox.SelectedIndexProperty, pause_type_binding);
            Binding pause_ss_binding = new Binding();
            pause_ss_binding.Source = Settings.Default;
            pause_ss_binding.Path = new PropertyPath("cfg_pause_time_ss");
            m_pause_ss.SetBinding(ComboBox.SelectedIndexProperty, pause_ss_binding);

            Binding clrV_binding = new Binding();
            clrV_binding.Source = Settings.Default;
            clrV_binding.Path = new PropertyPath("cfg_color_v");
            m_color_V.SetBinding(ColorPicker.SelectedColorProperty, clrV_binding);

            Binding clrA_binding = new Binding();
            clrA_binding.Source = Settings.Default;
            clrA_binding.Path = new PropertyPath("cfg_color_a");
            m_color_A.SetBinding(ColorPicker.SelectedColorProperty, clrA_binding);

            Binding clrW_binding = new Binding();
            clrW_binding.Source = Settings.Default;
            clrW_binding.Path = new PropertyPath("cfg_color_w");
            m_color_W.SetBinding(ColorPicker.SelectedColorProperty, clrW_binding);

            Binding clrT_binding = new Binding();
            clrT_binding.Source = Settings.Default;
            clrT_binding.Path = new PropertyPath("cfg_color_t");
            m_color_T.SetBinding(ColorPicker.SelectedColorProperty, clrT_binding);

            Binding clrFONT_binding = new Binding();
            clrFONT_binding.Source = Settings.Default;
            clrFONT_binding.Path = new PropertyPath("cfg_color_font");
            m_color_Font.SetBinding(ColorPicker.SelectedColorProperty, clrFONT_binding);

            // These are brushes copied from the stored colors at startup, not bindings, so a later
            // color change must reassign them to take effect.
            m_range.ColorV = new SolidColorBrush(Settings.Default.cfg_color_v);
            m_range.ColorA = new SolidColorBrush(Settings.Default.cfg_color_a);
            m_range.ColorW = new SolidColorBrush(Settings.Default.cfg_color_w);
            m_range.ColorT = new SolidColorBrush(Settings.Default.cfg_color_t);

            clear_chart_buf();
            // USB packets received by hid are routed to on_usb_rev. The chart buffers are cleared
            // just before the callback is set.
            hid.usb_rev_cb = new MyHidUsb.USBHID.OnUsbRev(on_usb_rev);

            // There is a single X axis. Its labels come from timeFunc, so the numbers shown depend
            // on time_axis at draw time.
            m_serials.AxisX.Add(new Axis()
            {
                Title = "",
                LabelFormatter = timeFunc,
                FontSize = CONST.dCURVE_FONT_SIZE,
                Foreground = Brushes.Gray,
                Separator = new LiveCharts.Wpf.Separator()
                {
                    Stroke = Brushes.Gray,
                    StrokeDashArray = new DoubleCollection() { 5 },
                    StrokeThickness = 1
                }
            });


            // The Y axes are indexed by the order they are added: 0 is volts (left), 1 is
            // temperature, 2 is watts and 3 is amps (all right). The ScalesYAt values below rely
            // on this order, so reordering these Add calls would put lines on the wrong scale.
            m_serials.AxisY.Add(new Axis()
            {
                Title = "",
                LabelFormatter = vformatFunc,
                Position = AxisPosition.LeftBottom,
                FontSize = CONST.dCURVE_FONT_SIZE,
                Foreground = new SolidColorBrush(Settings.Default.cfg_color_v),

                Separator = new LiveCharts.Wpf.Separator()
                {
                    Stroke = Brushes.Gray,
                    StrokeDashArray = new DoubleCollection() { 5 },
                    StrokeThickness = 1
                }
            });
            m_serials.AxisY.Add(new Axis()
            {
                Title = "",//"℃",
                LabelFormatter = tformatFunc,
                Position = AxisPosition.RightTop,
                FontSize = CONST.dCURVE_FONT_SIZE,
                Foreground = new SolidColorBrush(Settings.Default.cfg_color_t),
                Separator = new LiveCharts.Wpf.Separator() { IsEnabled = false },
            });
            m_serials.AxisY.Add(new Axis()
            {
                Title = "",//"W",
                LabelFormatter = wformatFunc,
                Position = AxisPosition.RightTop,
                FontSize = CONST.dCURVE_FONT_SIZE,
                Foreground = new SolidColorBrush(Settings.Default.cfg_color_w),
                Separator = new LiveCharts.Wpf.Separator() { IsEnabled = false },

            });
            m_serials.AxisY.Add(new Axis()
            {
                Title = "",//"A",
                LabelFormatter = aformatFunc,
                Position = AxisPosition.RightTop,
                FontSize = CONST.dCURVE_FONT_SIZE,
                Foreground = new SolidColorBrush(Settings.Default.cfg_color_a),
                Separator = new LiveCharts.Wpf.Separator() { IsEnabled = false },

            });

            // All four series are drawn as straight, unfilled lines with no point markers. Only
            // the power line is thicker, at 3 instead of 2.
            vline.Title = "";
            vline.LineSmoothness = 0;
            vline.StrokeThickness = 2;
            vline.PointGeometry = null;
            vline.Stroke = new SolidColorBrush(Settings.Default.cfg_color_v);
            vline.Fill = Brushes.Transparent;
            vline.Values = vcv;
            // vline scales on axis 0 (volts), aline on 3, wline on 2 and tline on 1, matching the
            // Add order of the Y axes.
            vline.ScalesYAt = 0;
            vline.PointGeometrySize = 0;
            aline.Title = "";
            aline.LineSmoothness = 0;
            aline.StrokeThickness = 2;
            aline.PointGeometry = null;
            aline.Stroke = new SolidColorBrush(Settings.Default.cfg_color_a);
            aline.Fill = System.Windows.Media.Brushes.Transparent;
            aline.Values = acv;
            aline.ScalesYAt = 3;
            aline.PointGeometrySize = 0;
            wline.Title = "";
            wline.LineSmoothness = 0;
            wline.StrokeThickness = 3;
            wline.PointGeometry = null;
            wline.Stroke = new SolidColorBrush(Settings.Default.cfg_color_w);
            wline.Fill = System.Windows.Media.Brushes.Transparent;
            wline.Values = wcv;
            wline.ScalesYAt = 2;
            wline.PointGeometrySize = 0;
            tline.Title = "";
            tline.LineSmoothness = 0;
            tline.StrokeThickness = 2;
            tline.PointGeometry = null;
            tline.Stroke = new SolidColorBrush(Settings.Default.cfg_color_t);
            tline.Fill = System.Windows.Media.Brushes.Transparent;
            tline.Values = tcv;
            tline.ScalesYAt = 1;
            tline.PointGeometrySize = 0;

            m_v.Background = new SolidColorBrush(Settings.Default.cfg_color_v);
            m_a.Background = new SolidColorBrush(Settings.Default.cfg_color_a);
            m_w.Background = new SolidColorBrush(Settings.Default.cfg_color_w);

            // Adds the series in the order V, A, W, T, so their indexes in SeriesCollection follow
            // that order.
            auto_set_font_color();
            SeriesCollection.Add(vline);
            SeriesCollection.Add(aline);
            SeriesCollection.Add(wline);
            SeriesCollection.Add(tline);
            m_serials.Hoverable = false;

            // The chart's tooltip is kept in dataTool and removed from the chart. Together with
            // Hoverable set to false, no hover tooltip shows until dataTool is assigned back.
            dataTool = m_serials.DataTooltip;
            m_serials.DataTooltip = null;


            // 创建线程
            m_SyncContext = SynchronizationContext.Current;
            // All three wait handles are auto-reset, so each Set releases a single waiting thread
            // and then closes again. They are created before the threads below start, so they
            // already exist when any thread runs.
            eventUpgrade = new EventWaitHandle(false, EventResetMode.AutoReset);
            eventread = new EventWaitHandle(false, EventResetMode.AutoReset);
            open_csv_event = new EventWaitHandle(false, EventResetMode.AutoReset);
            // These Thread objects are foreground threads by default, so the process keeps running
            // while any of them is still alive.
            StateRef = new ThreadStart(stateUpgrade);
            StateThread = new Thread(StateRef);
            StateThread.Start();

            USBCtrlRef = new ThreadStart(USB_Ctrl);
            USBCtrlThread = new Thread(USBCtrlRef);
            USBCtrlThread.Start();

            refreshRef = new ThreadStart(refresh_info);
            RefreshThread = new Thread(refreshRef);
            RefreshThread.Start();

            readofflineRef = new ThreadStart(readoffline);
            readofflineThread = new Thread(readofflineRef);
            readofflineThread.Start();

            recordRef = new ThreadStart(record_task);
            recordThread = new Thread(recordRef);
            recordThread.Start();

            curveRef = new ThreadStart(curve_ui_task);
            curveThread = new Thread(curveRef);
            curveThread.Start();

            load_csv_ref = new ThreadStart(csv_file_task);
            load_csv_thread = new Thread(load_csv_ref);
            load_csv_thread.Start();

            webRef = new ThreadStart(web_task);
            webThread = new Thread(webRef);
            webThread.Start();

            m_transparent.Content = "";
            m_transparent.Visibility = Visibility.Visible;
            m_transparent.Opacity = 0;
            m_Note.Content = sup_prd;
            m_Note.Visibility = Visibility.Visible;
            m_Note.Opacity = 100;

            // samp_time is static and starts at 0, and the recorder timer is started right after
            // the sample timer.
            StartTimer((uint)samp_time);
            StartRecorderSTimer();

            m_range.Content = "";
            // The range control starts covering the whole span, from 0% to 100% of a range of 100.
            // OnRangeChanged is attached only after these values are set.
            m_range.Range = 100.0;
            m_range.StartPerent = 0.0;
            m_range.EndPercent = 100.0;

            m_range.RangeChanged += new MyControl.LabelRange.MessageRangeChangedHandler(OnRangeChanged);

            // The behavior_gov thread starts after the range control is configured, making it the
            // ninth thread started here.
            behavior_ref = new ThreadStart(behavior_gov);
            behaviorThread = new Thread(behavior_ref);
            behaviorThread.Start();

            auto_set_pause_num();
            // pause_ck_time takes the current tick count as its reference point.
            pause_ck_time = Environment.TickCount;

            auto_set_info_btn();
            // Called once with a null sender and null args to apply the show switches at startup.
            OnShowToggled(null, null);
            // window_ok is set only after every step above has run.
            window_ok = true;
        }

        /// <summary>
        /// Downloads the blacklist text and decodes it with a rolling XOR. The key starts at 0x5A
        /// and grows by one per byte, wrapping from 0xFF to 0x00 in the default unchecked context.
        /// Decoded spaces, CR, LF and tabs are dropped, the result is uppercased and the span from
        /// the first '{' through the first '}' becomes black_list.
        /// </summary>
        private void get_blacklist_from_web(ref string str)
        {
            string uri = "http://www.meter-vendor.example/ad/METER_BLACK_LIST_ENCODE.txt";
            try
            {
                HttpWebRequest req = WebRequest.Create(uri) as HttpWebRequest;
                HttpWebResponse rsp = req.GetResponse() as HttpWebResponse;
                Stream receiveStream = rsp.GetResponseStream();
                byte[] buffer = new byte[10240];
                int j;
                string res = "";
                byte key = 0x5A;
                // Only the bytes returned by this one Read call are decoded, at most 10240. Their
                // count bounds the loop.
                int count = receiveStream.Read(buffer, 0, buffer.Length);
                for (j = 0; j < count; j++)
                {
                    buffer[j] ^= key;
                    if (buffer[j] != 0x20 && buffer[j] != 0xD && buffer[j] != 0xA && buffer[j] != 0x9)
                    {
                        res += ((char)buffer[j]).ToString();
                    }
                    key += 1;
                }
                receiveStream.Close();
                res = res.ToUpper();

                // If either brace is missing, or '}' comes before '{', Substring throws. The empty
                // catch then leaves black_list as it was, with no message shown.
                int first = res.IndexOf('{');
                int last = res.IndexOf('}');
                res = res.Substring(first, last - first + 1);
                black_list = res;
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns true when sn appears in name's entry of black_list. For example, with black_list
        /// "{U3,100477,123456&gt;A2,999999&gt;}" and name "U3", sn "123456": f is 1, the next
        /// '&gt;' is at 17, sn_list is "U3,100477,123456" and the result is true.
        /// </summary>
        private bool check_prd_in_blacklist(string name, string sn)
        {
            bool res = false;
            // Only non-empty names and serials of exactly six characters are looked up. Anything
            // else returns false.
            if (name.Length > 0 && sn.Length == 6)
            {
                // The trailing comma stops a shorter name from matching inside a longer one, for
                // example "A2" against "A2L,". The search is case-sensitive against an uppercased
                // list, so name must be given in upper case to match.
                name += ",";
                int f = black_list.IndexOf(name);
                if (f >= 0)
                {
                    // An entry ends at the first '>' after the name. If there is no '>', nothing
                    // is matched and the result is false.
                    int last = black_list.IndexOf('>', f);
                    if (last >= 0)
                    {
                        string sn_list = black_list.Substring(f, last - f);
                        if (sn_list.Length > 0)
                        {
                            if (sn_list.Contains(sn))
                            {
                                res = true;
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Binds the show switches for V, A, W and T to their cfg_show_* settings. The last
        /// binding, despite its variable name, links m_cur_dir to cfg_cur_dir.
        /// </summary>
        private void switch_init()
        {
            Binding show_v_binding = new Binding();
            show_v_binding.Source = Settings.Default;
            show_v_binding.Path = new PropertyPath("cfg_show_v");
            m_showV.SetBinding(ToggleSwitch.IsOnProperty, show_v_binding);

            Binding show_a_binding = new Binding();
            show_a_binding.Source = Settings.Default;
            show_a_binding.Path = new PropertyPath("cfg_show_a");
            m_showA.SetBinding(ToggleSwitch.IsOnProperty, show_a_binding);

            Binding show_w_binding = new Binding();
            show_w_binding.Source = Settings.Default;
            show_w_binding.Path = new PropertyPath("cfg_show_w");
            m_showW.SetBinding(ToggleSwitch.IsOnProperty, show_w_binding);

            Binding show_t_binding = new Binding();
            show_t_binding.Source = Settings.Default;
            show_t_binding.Path = new PropertyPath("cfg_show_temp");
            m_showT.SetBinding(ToggleSwitch.IsOnProperty, show_t_binding);

            Binding pause_type_binding = new Binding();
            pause_type_binding.Source = Settings.Default;
            pause_type_binding.Path = new PropertyPath("cfg_cur_dir");
            m_cur_dir.SetBinding(ToggleSwitch.IsOnProperty, pause_type_binding);
        }
    }
}
