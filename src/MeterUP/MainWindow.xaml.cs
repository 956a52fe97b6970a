/*
 * Holds the shared state of the main window: device version and serial fields, worker thread
 * handles, auto-reset events for signalling between threads, imports of the Winmm multimedia timer
 * functions, and a helper that looks up localized strings.
 */
namespace MeterUP
{
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow {
        bool window_ok, close_flag=false;
        uint devmark; byte a2version, u3version, a2lversion, a2cversion, c4version, u3lversion;
        string u3sn, a2sn, a2lsn, a2csn, c4sn, u3lsn;
        DeviceInfo.Info cur_usb_info;
        uint recTime, runTime;
        byte recGrp;
        System.Threading.ThreadStart StateRef, USBCtrlRef, refreshRef, readofflineRef; System.Threading.Thread StateThread, USBCtrlThread, RefreshThread, readofflineThread;
        /// <summary>
        /// Static, so one event is shared by every window instance; it starts unsignalled, and each
        /// Set releases one waiting thread before the event resets itself.
        /// </summary>
        static System.Threading.EventWaitHandle eventread = new System.Threading.AutoResetEvent(false);
        string save_offline_path;
        System.Threading.ThreadStart curveRef; System.Threading.Thread curveThread;
        static System.Threading.EventWaitHandle eventUpgrade = new System.Threading.AutoResetEvent(false);
        System.Threading.SynchronizationContext m_SyncContext = null;
        bool pause;
        int selHz;
        float cur_dp,cur_dm;
        float mAh = 0.0f;
        float wh = 0.0f;
        int vbuf_idx, abuf_idx, chartbuf_cnt;
        // Record Mode
        bool bInRecordMode = false;
        System.IO.FileStream record_fs; System.IO.StreamWriter record_writer;
        System.Threading.ThreadStart recordRef; System.Threading.Thread recordThread;
        bool record_save_mark;
        // Display
        System.Threading.ThreadStart behavior_ref; System.Threading.Thread behaviorThread;
        // Load CSV
        System.Threading.ThreadStart load_csv_ref; System.Threading.Thread load_csv_thread;
        System.Threading.ThreadStart webRef; System.Threading.Thread webThread;
        bool open_csv_mark;
        /// <summary>
        /// Also static and unsignalled at start, like the read and upgrade events.
        /// </summary>
        static System.Threading.EventWaitHandle open_csv_event = new System.Threading.AutoResetEvent(false);
        // Timer Control
        [System.Runtime.InteropServices.DllImport("Winmm.dll")]
        static extern uint timeSetEvent(uint uDelay, uint uResolution, TimerCallback lpTimeProc, UIntPtr dwUser, uint fuEvent);
        /// <summary>
        /// timeGetTime returns milliseconds as a uint, so the value wraps back to zero after about
        /// 49.7 days; compare times by subtraction, not by size.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Winmm.dll")]
        static extern uint timeKillEvent(uint uTimerID);
        [System.Runtime.InteropServices.DllImport("Winmm.dll")]
        static extern uint timeGetTime();
        /// <summary>
        /// Each timeBeginPeriod call must be matched by a timeEndPeriod call with the same period
        /// value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Winmm.dll")]
        static extern uint timeBeginPeriod(uint uPeriod);
        [System.Runtime.InteropServices.DllImport("Winmm.dll")]
        static extern uint timeEndPeriod(uint uPeriod);
        /// <summary>
        /// timeSetEvent returns zero when it fails; otherwise timeKillEvent needs this id to stop
        /// the timer.
        /// </summary>
        uint timer_id;
        /// <summary>
        /// A delegate given to native code must stay referenced while the timer can still call it;
        /// this field keeps it reachable.
        /// </summary>
        TimerCallback time_cbk;
        uint timer_record_s_id;
        int pause_ck_time;
        // Online Save CSV
        bool save_online_mark=false;
        // Data Tool
        System.Windows.Controls.UserControl dataTool;
        int cnt;

        /// <summary>
        /// Passes the key and the fixed resource name "Langs" to LangHelper and returns its string
        /// unchanged.
        /// </summary>
        public string _lang(string key) {
            return LangHelper.GetLocalizedString(key, "Langs");
        }

        public LiveCharts.SeriesCollection SeriesCollection { get; set; }
    }
}
