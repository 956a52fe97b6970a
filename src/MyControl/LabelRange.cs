/*
 * A label that draws up to four sampled curves (V, A, W and T) with a translucent window over
 * them, which the user can drag, resize or toggle with the mouse. Either loader squeezes a set of
 * readings into four fixed 4000-slot buffers, by interpolation for short sets and by ordered
 * min/max pairs per bucket for long ones. It then sets hasload and has the control's dispatcher
 * re-render. Each render rebuilds a Canvas of Paths from those buffers, scaling every curve to its
 * own minimum and maximum, and sets it as the label's Content. The window is held as
 * startPer..endPer in units of Range, and every change made by mouse moves or double-clicks is
 * reported through RangeChanged.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;



namespace MyControl
{
    class  LabelRange : Label
    {
        /// <summary>
        /// Window saved by a double-click when it jumps to the full range and restored by the next
        /// one; 0..100 until the first save.
        /// </summary>
        private double last_start_per = 0;
        private double last_end_per = 100;
        /// <summary>
        /// Current window in units of Range (0..range), not necessarily percent; the border drags
        /// keep the two at least min_interval apart.
        /// </summary>
        private double startPer = 0;
        private double endPer = 100;
        /// <summary>
        /// Full extent of the window scale; a value maps to pixel x = value / range * ActualWidth.
        /// </summary>
        private double range = 100;
        private int line_tickness = 1;
        /// <summary>
        /// Alpha (0..255) of the white fill laid over the selected window.
        /// </summary>
        private int cover_trans = 50;
        /// <summary>
        /// Smallest width, in range units, that a border drag leaves between start and end.
        /// </summary>
        private double min_interval = 1;
        /// <summary>
        /// Grab zone around each border: (5 - 1) / 2 = 2 px on each side of the border's x.
        /// </summary>
        private int stretch_line_width = 5;
        /// <summary>
        /// One 4000-slot buffer per channel; slot i is drawn at x = i * ActualWidth / 4000. Slots
        /// hold 0 until a load or clear_buf_dat writes them.
        /// </summary>
        private float[] vbuf = new float[(int)CONST.BUF_SIZE];
        private float[] abuf = new float[(int)CONST.BUF_SIZE];
        private float[] wbuf = new float[(int)CONST.BUF_SIZE];
        private float[] tbuf = new float[(int)CONST.BUF_SIZE];
        /// <summary>
        /// Per-channel threshold: slots at or below it count as missing, so the curve breaks there
        /// and get_min skips them. The -100 default equals the value clear_buf_dat writes.
        /// </summary>
        private float minv = -100.0f;
        private float mina = -100.0f;
        private float minw = -100.0f;
        private float mint = -100.0f;
        private bool show_v = true;
        private bool show_a = true;
        private bool show_w = true;
        private bool show_t = true;
        private bool enable_stretch = true;
        /// <summary>
        /// Drag state: set at left button down, cleared at button up.
        /// </summary>
        private bool bpressed = false;
        private enum PRESS_TYPE
        {
            BLOCK,
            LEFT_BOADER,
            RIGHT_BOADER,
        };
        
        /// <summary>
        /// Which part the current drag holds, chosen by hit-testing at button down.
        /// </summary>
        private PRESS_TYPE press_type = PRESS_TYPE.BLOCK;
        /// <summary>
        /// Window and cursor position when the drag began; each move is measured from these rather
        /// than from the previous move, so offsets don't pile up rounding across events.
        /// </summary>
        private double start_when_down = 0;
        private double end_when_down = 0;
        private Point down_point = new Point(0,0);
        private SolidColorBrush v_color = System.Windows.Media.Brushes.Yellow;
        private SolidColorBrush a_color = System.Windows.Media.Brushes.Cyan;
        private SolidColorBrush w_color = System.Windows.Media.Brushes.Purple;
        private SolidColorBrush t_color = System.Windows.Media.Brushes.Red;
        /// <summary>
        /// When false, mouse drags and double-clicks leave the window unchanged; a press still
        /// captures the mouse.
        /// </summary>
        public bool EnableStretch
        {
            get { return enable_stretch; }
            set { enable_stretch = value; }
        }

        /// <summary>
        /// Set by a successful load, cleared by clear_csv_dat; gates curve drawing and the press
        /// and move handlers.
        /// </summary>
        private bool hasload = false;

        //@ Add all about range change event 
        public delegate void MessageRangeChangedHandler(object sender,
        MessageRangeChangedEventArgs e);
        /// <summary>
        /// Raised with startPer and endPer (range units) whenever a mouse move or double-click
        /// changes the window; property setters, loads and clear_csv_dat don't raise it.
        /// </summary>
        public event MessageRangeChangedHandler RangeChanged;

        private void send_changed_msg()
        {
            if (RangeChanged!=null)
            {
                MessageRangeChangedEventArgs myArgs = new MessageRangeChangedEventArgs(startPer, endPer);
                RangeChanged(this, myArgs);
            }
        }


        private bool mHasFocus = false;

        /// <summary>
        /// Used as an int constant through casts.
        /// </summary>
        private enum CONST
        {
            BUF_SIZE = 4000
        };

        public float MinV
        {
            get { return minv; }
            set { minv = value; }
        }
        public float MinA
        {
            get { return mina; }
            set { mina = value; }
        }
        public float MinW
        {
            get { return minw; }
            set { minw = value; }
        }
        public float MinT
        {
            get { return mint; }
            set { mint = value; }
        }
        /// <summary>
        /// The colour and Min setters don't re-render; a change shows at the next render.
        /// </summary>
        public SolidColorBrush ColorV
        {
            get { return v_color; }
            set { v_color = value; }
        }

        public SolidColorBrush ColorA
        {
            get { return a_color; }
            set { a_color = value; }
        }
        public SolidColorBrush ColorW
        {
            get { return w_color; }
            set { w_color = value; }
        }
        public SolidColorBrush ColorT
        {
            get { return t_color; }
            set { t_color = value; }
        }
        /// <summary>
        /// Re-renders only when the value actually changes.
        /// </summary>
        public bool ShowV
        {
            get { return show_v; }
            set {
                if (value!=show_v)
                {
                    show_v = value;
                    InvalidateVisual();
                }
            }
        }
        public bool ShowA
        {
            get { return show_a; }
            set
            {
                if (value != show_a)
                {
                    show_a = value;
                    InvalidateVisual();
                }
            }
        }
        public bool ShowW
        {
            get { return show_w; }
            set
            {
                if (value != show_w)
                {
                    show_w = value;
                    InvalidateVisual();
                }
            }
        }
        public bool ShowT
        {
            get { return show_t; }
            set
            {
                if (value != show_t)
                {
                    show_t = value;
                    InvalidateVisual();
                }
            }
        }

        public int LineTickness
        {
            get { return line_tickness; }
            set { line_tickness = value; }
        }
        /// <summary>
        /// Values outside 0..range are dropped silently. The setter doesn't compare against
        /// EndPercent, re-render or raise RangeChanged, so the view updates only at the next
        /// render.
        /// </summary>
        public double StartPerent
        {
            get { return startPer; }
            set { if (value>=0&&value<=range) { startPer = value; } }
        }
        public double EndPercent
        {
            get { return endPer; }
            set { if (value>=0 && value<=range) { endPer = value; } }
        }

        /// <summary>
        /// Only positive values are taken; the current and saved windows are not rescaled to the
        /// new range.
        /// </summary>
        public double Range
        {
            get { return range; }
            set { if (value>0) { range = value; } }
        }

        public int CoverTrans
        {
            get { return cover_trans; }
            set { if (value>=0 && value<=255) { cover_trans = value; } }
        }

        public double MinInterval
        {
            get { return min_interval; }
            set { if (value>0) { min_interval = value; } }
        }


        /// <summary>
        /// Queues a re-render, which rebuilds the canvas from the current buffers and window.
        /// </summary>
        public void redraw()
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Fills the four buffers from csv.pVAT[0..sum-1] and schedules a re-render. When pVAT is
        /// null or sum is 0 it does nothing, leaving the buffers and hasload as they were.
        /// </summary>
        public unsafe void load_vat_dat(in MeterUP.CSV_Info csv)
        {
            //csv
            if (csv.pVAT!=null && csv.sum>0)
            {
                // Readings per slot: slot i maps to reading position i * step_f, so slot 0 is
                // reading 0 and slot 3999 is reading sum - 1. At sum = 7999, step_f is exactly 2
                // and interpolation is used; at sum = 8000 it is 7999 / 3999 ≈ 2.00025, so 8000 or
                // more readings take the min/max branch.
                float step_f = (csv.sum-1)/(float)((int)CONST.BUF_SIZE - 1);
                vbuf[0] = csv.pVAT[0].V;
                abuf[0] = csv.pVAT[0].A;
                tbuf[0] = csv.pVAT[0].T;
                wbuf[0] = Math.Abs(vbuf[0] * abuf[0]);
                // Up to 7999 readings: each slot is a linear blend of the two readings around its
                // position.
                if (step_f<=2)
                {
                    for (int i=1;i<(int)CONST.BUF_SIZE;i++)
                    {
                        float dp;
                        // With sum = 2000, step_f = 1999 / 3999; slot 1000 lands at 499.875, so it
                        // takes 0.125 of reading 499 and 0.875 of reading 500.
                        dp = (i * step_f);
                        int t = (int)dp;
                        float per1 = dp - t;
                        float per0 = 1 - per1;
                        // Where t + 1 would pass the last reading, the slot holds the last reading
                        // (every slot does when there is only one).
                        if (t>=(csv.sum-1))
                        {
                            vbuf[i] = csv.pVAT[csv.sum - 1].V;
                            abuf[i] = csv.pVAT[csv.sum - 1].A;
                            tbuf[i] = csv.pVAT[csv.sum - 1].T;
                            wbuf[i] = Math.Abs(vbuf[i] * abuf[i]);
                            continue;
                        }
                        vbuf[i] = (per0 * csv.pVAT[t].V + per1 * csv.pVAT[t + 1].V);
                        abuf[i] = (per0 * csv.pVAT[t].A + per1 * csv.pVAT[t + 1].A);
                        tbuf[i] = (per0 * csv.pVAT[t].T + per1 * csv.pVAT[t + 1].T);
                        //power
                        wbuf[i] = Math.Abs(vbuf[i] * abuf[i]);
                    }
                }
                else
                {
                    // More than 7999 readings: each pair of slots i, i + 1 covers one bucket of
                    // readings and holds its minimum and maximum, so short spikes stay visible
                    // after the reduction.
                    MeterUP.ValueIdx minV, maxV, minA, maxA, minT, maxT, minW, maxW;
                    int last_end = 0;
                    for (int i=0;i<(int)CONST.BUF_SIZE;i+=2)
                    {
                        int end = 0;
                        // A bucket ends at reading (int)((i + 1) * step_f). With sum = 40000,
                        // step_f ≈ 10.0025: slots 0-1 scan readings 0..9 and slots 2-3 scan
                        // readings 10..29. Because step_f > 2, each end lies past last_end, so
                        // every bucket holds at least one reading.
                        double dp = ((i + 1) * step_f);
                        end = (int)dp;
                        // The clamp keeps the scan inside the readings when the product rounds
                        // past sum.
                        if (end>csv.sum)
                        {
                            end = csv.sum;
                        }
             
                        //进入标准流程
                        minV.idx = last_end; minV.value = csv.pVAT[last_end].V;
                        maxV.idx = last_end; maxV.value = csv.pVAT[last_end].V;
                        minA.idx = last_end; minA.value = csv.pVAT[last_end].A;
                        maxA.idx = last_end; maxA.value = csv.pVAT[last_end].A;
                        minT.idx = last_end; minT.value = csv.pVAT[last_end].T;
                        maxT.idx = last_end; maxT.value = csv.pVAT[last_end].T;
                        minW.idx = last_end; minW.value = Math.Abs(csv.pVAT[last_end].V * csv.pVAT[last_end].A);
                        // Every min and max starts at the bucket's first reading, so a bucket of
                        // one reading yields that reading twice; maxW = minW copies the struct.
                        maxW = minW;
                        // The else-if is enough: a reading below the running minimum cannot also
                        // exceed the running maximum, which is never below it.
                        for (int j=last_end+1;j<end; j++)
                        {
                            //V
                            if (csv.pVAT[j].V < minV.value)
                            {
                                minV.value = csv.pVAT[j].V;
                                minV.idx = j;
                            }
                            else if (csv.pVAT[j].V > maxV.value)
                            {
                                maxV.value = csv.pVAT[j].V;
                                maxV.idx = j;
                            }
                            if (csv.pVAT[j].A < minA.value)
                            {
                                minA.value = csv.pVAT[j].A;
                                minA.idx = j;
                            }
                            else if (csv.pVAT[j].A > maxA.value)
                            {
                                maxA.value = csv.pVAT[j].A;
                                maxA.idx = j;
                            }
                            //T
                            if (csv.pVAT[j].T < minT.value)
                            {
                                minT.value = csv.pVAT[j].T;
                                minT.idx = j;
                            }
                            else if (csv.pVAT[j].T > maxT.value)
                            {
                                maxT.value = csv.pVAT[j].T;
                                maxT.idx = j;
                            }
                            //W, from V and A of the same reading
                            float w = Math.Abs(csv.pVAT[j].V * csv.pVAT[j].A);
                            if (w < minW.value) { minW.value = w; minW.idx = j; }
                            else if (w > maxW.value) { maxW.value = w; maxW.idx = j; }

                        }
                        // The pair is written in reading order: if the maximum came first, the
                        // slots hold max then min, so the drawn line follows the signal's
                        // direction. Ties, such as a flat bucket where both keep the first index,
                        // put the minimum first.
                        if (minV.idx <= maxV.idx)
                        {
                            vbuf[i] = minV.value;
                            vbuf[i + 1] = maxV.value;
                        }
                        else
                        {
                            vbuf[i + 1] = minV.value;
                            vbuf[i] = maxV.value;
                        }
                        if (minA.idx <= maxA.idx)
                        {
                            abuf[i] = minA.value;
                            abuf[i + 1] = maxA.value;
                        }
                        else
                        {
                            abuf[i + 1] = minA.value;
                            abuf[i] = maxA.value;
                        }
                        if (minT.idx <= maxT.idx)
                        {
                            tbuf[i] = minT.value;
                            tbuf[i + 1] = maxT.value;
                        }
                        else
                        {
                            tbuf[i + 1] = minT.value;
                            tbuf[i] = maxT.value;
                        }
                        //power
                        wbuf[i] = (minW.idx <= maxW.idx) ? minW.value : maxW.value;
                        // The W pair is ordered the same way, by where the extreme |V*A| readings
                        // fell.
                        wbuf[i + 1] = (minW.idx <= maxW.idx) ? maxW.value : minW.value;

                        // The next bucket starts at end, the first reading this one did not scan.
                        last_end = end;
                    }
                }
                //最后一段
                vbuf[(int)CONST.BUF_SIZE - 1] = csv.pVAT[csv.sum - 1].V;
                // The last slot always holds the last reading, whichever branch ran, so the curve
                // ends on it even when the final bucket stops short of sum - 1.
                abuf[(int)CONST.BUF_SIZE - 1] = csv.pVAT[csv.sum - 1].A;
                tbuf[(int)CONST.BUF_SIZE - 1] = csv.pVAT[csv.sum - 1].T;
                wbuf[(int)CONST.BUF_SIZE - 1] = Math.Abs(vbuf[(int)CONST.BUF_SIZE - 1] * abuf[(int)CONST.BUF_SIZE - 1]);
                // From here curves are drawn and the window can be dragged. Invoke below runs the
                // invalidation on the control's own dispatcher thread and blocks until it has run.
                hasload = true;

                //使用绘制线程绘制
                this.Dispatcher.Invoke(() =>
                {
                    this.InvalidateVisual();
                });
            }
        }

        /// <summary>
        /// Same reduction as load_vat_dat over mem's readings, with raw mV and mA values divided by
        /// 1000 and T values by 10 as they are stored. Needs bMemOK and at least two readings;
        /// otherwise nothing changes.
        /// </summary>
        public unsafe void load_online_vat_dat(in MeterUP.onlineDat mem)
        {
            if (mem.bMemOK && mem.Cnt>=2)
            {
                float step_f = (mem.Cnt - 1) / (float)((int)CONST.BUF_SIZE - 1);
                vbuf[0] = mem.mV(0)/1000.0f;
                abuf[0] = mem.mA(0)/1000.0f;
                tbuf[0] = mem.T(0)/10.0f;
                wbuf[0] = Math.Abs(vbuf[0] * abuf[0]);
                if (step_f<=2)
                {
                    for (int i = 1; i < (int)CONST.BUF_SIZE; i++)
                    {
                        float dp;
                        dp = (i * step_f);
                        int t = (int)dp;
                        float per1 = dp - t;
                        float per0 = 1 - per1;
                        // Only the last slot can get here; it is set after the loop either way.
                        if (t >= (mem.Cnt - 1))
                        {
                            break;
                        }
                        // Blending happens on the raw values, before the division.
                        vbuf[i] = (per0 * mem.mV(t) + per1 * mem.mV(t+1)) / 1000.0f;
                        abuf[i] = (per0 * mem.mA(t) + per1 * mem.mA(t + 1)) / 1000.0f;
                        tbuf[i] = (per0 * mem.T(t) + per1 * mem.T(t + 1))/10.0f;
                        //power
                        wbuf[i] = Math.Abs(vbuf[i] * abuf[i]);
                    }
                }
                else
                {
                    MeterUP.ValueIdx minV, maxV, minA, maxA, minT, maxT, minW, maxW;
                    int last_end = 0;
                    for (int i = 0; i < (int)CONST.BUF_SIZE; i += 2)
                    {
                        int end = 0;
                        double dp = ((i + 1) * step_f);
                        end = (int)dp;
                        if (end > mem.Cnt)
                        {
                            end = mem.Cnt;
                        }

                        //进入标准流程
                        minV.idx = last_end; minV.value = mem.mV(last_end);
                        maxV.idx = last_end; maxV.value = mem.mV(last_end);
                        minA.idx = last_end; minA.value = mem.mA(last_end);
                        maxA.idx = last_end; maxA.value = mem.mA(last_end);
                        minT.idx = last_end; minT.value = mem.T(last_end);
                        maxT.idx = last_end; maxT.value = mem.T(last_end);
                        // Same bucket scan as load_vat_dat, on raw values; scaling happens only
                        // when the slots are written.
                        minW.idx = last_end; minW.value = Math.Abs((float)mem.mV(last_end) * mem.mA(last_end));
                        maxW = minW;
                        for (int j = last_end + 1; j < end; j++)
                        {
                            //V
                            if (mem.mV(j) < minV.value)
                            {
                                minV.value = mem.mV(j);
                                minV.idx = j;
                            }
                            else if (mem.mV(j) > maxV.value)
                            {
                                maxV.value = mem.mV(j);
                                maxV.idx = j;
                            }
                            if (mem.mA(j) < minA.value)
                            {
                                minA.value = mem.mA(j);
                                minA.idx = j;
                            }
                            else if (mem.mA(j) > maxA.value)
                            {
                                maxA.value = mem.mA(j);
                                maxA.idx = j;
                            }
                            //T
                            if (mem.T(j) < minT.value)
                            {
                                minT.value = mem.T(j);
                                minT.idx = j;
                            }
                            else if (mem.T(j) > maxT.value)
                            {
                                maxT.value = mem.T(j);
                                maxT.idx = j;
                            }
                            //W, from V and A of the same reading
                            float w = Math.Abs((float)mem.mV(j) * mem.mA(j));
                            if (w < minW.value) { minW.value = w; minW.idx = j; }
                            else if (w > maxW.value) { maxW.value = w; maxW.idx = j; }

                        }
                        if (minV.idx <= maxV.idx)
                        {
                            vbuf[i] = minV.value/1000.0f;
                            vbuf[i + 1] = maxV.value/1000.0f;
                        }
                        else
                        {
                            vbuf[i + 1] = minV.value/1000.0f;
                            vbuf[i] = maxV.value/1000.0f;
                        }
                        if (minA.idx <= maxA.idx)
                        {
                            abuf[i] = minA.value/1000.0f;
                            abuf[i + 1] = maxA.value/1000.0f;
                        }
                        else
                        {
                            abuf[i + 1] = minA.value/1000.0f;
                            abuf[i] = maxA.value/1000.0f;
                        }
                        if (minT.idx <= maxT.idx)
                        {
                            tbuf[i] = minT.value/10.0f;
                            tbuf[i + 1] = maxT.value/10.0f;
                        }
                        else
                        {
                            tbuf[i + 1] = minT.value/10.0f;
                            tbuf[i] = maxT.value/10.0f;
                        }
                        //power
                        wbuf[i] = ((minW.idx <= maxW.idx) ? minW.value : maxW.value) / 1000000.0f;
                        wbuf[i + 1] = ((minW.idx <= maxW.idx) ? maxW.value : minW.value) / 1000000.0f;

                        last_end = end;
                    }
                }
                //最后一段
                vbuf[(int)CONST.BUF_SIZE - 1] = mem.mV(mem.Cnt - 1) / 1000.0f;
                abuf[(int)CONST.BUF_SIZE - 1] = mem.mA(mem.Cnt - 1) / 1000.0f;
                tbuf[(int)CONST.BUF_SIZE - 1] = mem.T(mem.Cnt - 1) / 10.0f;
                wbuf[(int)CONST.BUF_SIZE - 1] = Math.Abs(vbuf[(int)CONST.BUF_SIZE - 1] * abuf[(int)CONST.BUF_SIZE - 1]);
                // The last slot here is set from the last reading, as in load_vat_dat.
                hasload = true;

                this.Dispatcher.Invoke(() =>
                {
                    this.InvalidateVisual();
                });
            }
        }

        /// <summary>
        /// Fills every slot with -100, which the default Min thresholds treat as missing, so the
        /// curves vanish. hasload and the window are kept.
        /// </summary>
        public void clear_buf_dat()
        {
            for (int i=0;i<(int)CONST.BUF_SIZE;i++)
            {
                vbuf[i] = -100f;
                abuf[i] = -100f;
                tbuf[i] = -100f;
                wbuf[i] = -100f;
            }
            InvalidateVisual();
        }
        /// <summary>
        /// Marks nothing as loaded, which hides the curves and turns off dragging, and resets the
        /// window to the full range without raising RangeChanged. The buffers keep their data.
        /// </summary>
        public void clear_csv_dat()
        {
            hasload = false;
            startPer = 0;
            endPer = range;
            InvalidateVisual();
        }

        /// <summary>
        /// Acts only when stretching is enabled and the click falls strictly inside the window,
        /// more than 2 px from either border; a double-click on a border does nothing.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (!enable_stretch)
            {
                return;
            }
            int stretch_half_line_width = (stretch_line_width - 1) / 2;
            Point p = e.GetPosition(this); 
            // With ActualWidth 400 and range 100, startPer 20 puts the left border at x = 80.
            int start_x = (int)(startPer/range*ActualWidth);
            int end_x = (int)(endPer / range * ActualWidth);
            //1.只有中间才生效
            if (p.X >(start_x+stretch_half_line_width) && p.X<(end_x-stretch_half_line_width))
            {
                // Toggle: at exactly 0..range the saved window comes back, otherwise the current
                // one is saved and the view jumps to 0..range. Before any save the saved window is
                // 0..100.
                if (startPer==0 && endPer==range)
                {
                    startPer = last_start_per;
                    endPer = last_end_per;
                    send_changed_msg();
                    InvalidateVisual();
                }
                else
                {
                    last_start_per = startPer;
                    last_end_per = endPer;
                    startPer = 0;
                    endPer = range;
                    send_changed_msg();
                    InvalidateVisual();
                }

            }
            
        }

        /// <summary>
        /// Hit-tests the press against the left border zone, then the right, then the inside. It
        /// records the drag kind and the snapshot and captures the mouse, so moves and the release
        /// reach this control even outside it. The left zone wins when the borders are within 4 px
        /// of each other; a press outside the window starts no drag.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!hasload)
            {
                return; //无文件无效
            }
            int stretch_half_line_width = (stretch_line_width - 1) / 2;
            Point p = e.GetPosition(this);
            int start_x  = (int)(startPer / range * ActualWidth);
            int end_x = (int) (endPer / range * ActualWidth);
            // With the left border at x = 80, presses at x 78 through 82 grab it.
            if(p.X>=start_x-stretch_half_line_width && p.X<=start_x+stretch_half_line_width)  //left
            {
                //左边界
                bpressed = true;
                press_type = PRESS_TYPE.LEFT_BOADER;
                down_point = p;
                start_when_down = startPer;
                end_when_down = endPer;
                CaptureMouse();
            }
            else if(p.X >= end_x - stretch_half_line_width && p.X <= end_x + stretch_half_line_width)
            {
                //右边界
                start_when_down = startPer;
                end_when_down = endPer;
                bpressed = true;
                press_type = PRESS_TYPE.RIGHT_BOADER;
                down_point = p;
                CaptureMouse();
            }
            else if(p.X>(start_x+stretch_half_line_width) && p.X<(end_x -stretch_half_line_width))
            {
                //块中间
                start_when_down = startPer;
                end_when_down = endPer;
                bpressed = true;
                press_type = PRESS_TYPE.BLOCK;
                down_point = p;
                CaptureMouse();
            }
        }

        /// <summary>
        /// While a drag is active and stretching is enabled, turns the pixel distance from the
        /// press point into range units and applies it to the snapshot, clamped per drag kind.
        /// Afterwards it sets the cursor from the position relative to the updated borders.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!hasload)
            {
                return; //无文件无效
            }
            int stretch_half_line_width = (stretch_line_width - 1) / 2;
            Point p = e.GetPosition(this);
            if (bpressed && enable_stretch)
            {
                if (press_type==PRESS_TYPE.BLOCK)
                {
                    double offset = p.X - down_point.X;
                    // Pixels to range units. With a width of 400 and range 100, a 40 px drag moves
                    // the window by 10.
                    offset = offset / ActualWidth * range;
                    // Block drags keep the width and stop at either end. From 10..30, with width
                    // 400 and range 100, a drag of -60 px gives -15, clamped to -10, so the window
                    // becomes 0..20.
                    if (start_when_down+offset<0)
                    {
                        offset = 0 - start_when_down;
                    }
                    if (end_when_down+offset>range)
                    {
                        offset = range - end_when_down;
                    }
                    // The event fires only when the start actually moves; endPer shifts by the
                    // same offset.
                    if (start_when_down + offset != startPer)
                    {
                        startPer = start_when_down + offset;
                        endPer = end_when_down + offset;
                        send_changed_msg();
                        InvalidateVisual();
                    }
                }
                else if(press_type==PRESS_TYPE.LEFT_BOADER)
                {
                    double offset = p.X - down_point.X;
                    offset = offset / ActualWidth * range;
                    if (start_when_down + offset < 0)
                    {
                        offset = 0 - start_when_down;
                    }
                    // The right border is fixed during this drag, so the live endPer is the limit:
                    // with endPer 30 and min_interval 1, the start stops at 29.
                    if (start_when_down+offset+min_interval>=endPer)
                    {
                        offset = (endPer-min_interval) - start_when_down;
                    }
                    if (start_when_down + offset != startPer)
                    {
                        startPer = start_when_down + offset;
                        send_changed_msg();
                        InvalidateVisual();
                    }
                }
                else if(press_type==PRESS_TYPE.RIGHT_BOADER)
                {
                    double offset = p.X - down_point.X;
                    offset = offset / ActualWidth * range;
                    if (end_when_down + offset > range)
                    {
                        offset = range - end_when_down;
                    }
                    // Mirror of the left case: the end stays at least min_interval above startPer,
                    // which does not change during this drag.
                    if (end_when_down+offset<=(startPer + min_interval) )
                    {                      
                        offset = (min_interval+startPer) - end_when_down;                      
                    }
                    if (end_when_down + offset != endPer)
                    {
                        endPer = end_when_down + offset;
                        send_changed_msg();
                        InvalidateVisual();
                    }
                }
            }
            // Cursor feedback runs on every move, pressed or not, against the borders after any
            // change above: resize arrows over either border zone, a hand while the block is
            // dragged, the arrow otherwise.
            int start_x = (int)(startPer / range * ActualWidth);
            int end_x = (int)(endPer / range * ActualWidth);
            if(p.X>=start_x-stretch_half_line_width && p.X<=start_x+stretch_half_line_width
                || p.X >= end_x - stretch_half_line_width && p.X <= end_x + stretch_half_line_width)
            {
                this.Cursor = Cursors.SizeWE;
            }
            else if(bpressed && (press_type==PRESS_TYPE.BLOCK))
            {
                this.Cursor = Cursors.Hand;
            }
            else
            {
                this.Cursor = Cursors.Arrow;
            }
            
        } 
        /// <summary>
        /// Ends any drag and releases the capture taken at the press.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            bpressed = false; 
            this.ReleaseMouseCapture();

        }

        //键盘
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            return;
   
        }

        //失去焦点
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Smallest slot strictly above array_min. A slot 0 at or below the threshold is replaced
        /// by 1e10 so that any valid slot can win; with no valid slot, 1e10 is returned.
        /// </summary>
        private float get_min(float [] array, float array_min)
        {
            int i;
            float min = array[0];
            if (min<=array_min)
            {
                min = 1e+10f;
            }
            for (i = 1; i < (int)CONST.BUF_SIZE; i++)
            {
                if (array[i]>array_min)
                {
                    if (array[i]<min)
                    {
                        min = array[i];
                    }
                }
            }
            return min;
        }

        /// <summary>
        /// Largest of all 4000 slots, compared plainly, starting from slot 0.
        /// </summary>
        private float get_max(float []array, float array_min)
        {
            int i;
            float max = array[0];
            for (i = 1; i < (int)CONST.BUF_SIZE; i++)
            {
                if (array[i]>max)
                {
                    max = array[i];
                }
            }
            return max;
        }




        /// <summary>
        /// Builds a fresh Canvas on each call and makes it the label's Content. It holds a black
        /// rounded background, then the visible curves in V, A, W, T order so that later ones lie
        /// on top, and last the window rectangle over them. Curves are added only after a load.
        /// </summary>
        private void drawcanvas()
        {
            int start_x = (int)(startPer / range * ActualWidth);
            int end_x = (int)(endPer / range * ActualWidth);
            Canvas c = new Canvas();

            //矩形区域
            SolidColorBrush cb = new SolidColorBrush(Color.FromArgb((byte)cover_trans, Byte.MaxValue, Byte.MaxValue, Byte.MaxValue));
            Pen p = new Pen(Brushes.Gray, 1);
            Path temp = drawRect(Brushes.Black, null, new Rect(0, 0,  ActualWidth,  ActualHeight), 5, 5);
            if (temp!=null)
            {
                c.Children.Add(temp);
            }

            if (hasload)
            {
                //V / A / W /T
                temp = draw_curve(v_color, vbuf, minv, show_v);
                if (temp != null)
                {
                    c.Children.Add(temp);
                }
                temp = draw_curve(a_color, abuf, mina, show_a);
                if (temp != null)
                {
                    c.Children.Add(temp);
                }
                temp = draw_curve(w_color, wbuf, minw, show_w);
                if (temp != null)
                {
                    c.Children.Add(temp);
                }
                temp = draw_curve(t_color, tbuf, mint, show_t);
                if (temp != null)
                {
                    c.Children.Add(temp);
                }
            }

            //区域
            temp = drawRect(cb, p, new Rect(start_x, 0, end_x-start_x+1, ActualHeight), 5, 5);
            if (temp != null)
            {
                c.Children.Add(temp);
            }

            this.Content = c;
        }



        /// <summary>
        /// Wraps a frozen rounded RectangleGeometry in a Path with the given fill; the outline is
        /// always gray and 1 px wide.
        /// </summary>
        private Path drawRect(SolidColorBrush color, Pen pen, Rect rect, double radiusX, double radiusY)
        {
            Path p = new Path();
            RectangleGeometry myRectangleGeometry = new RectangleGeometry();
            myRectangleGeometry.Rect = rect;
            myRectangleGeometry.RadiusX = radiusX;
            myRectangleGeometry.RadiusY = radiusY;

            p.Fill = color;
            p.Stroke = Brushes.Gray;
            p.StrokeThickness = 1;

            myRectangleGeometry.Freeze();
            p.Data = myRectangleGeometry;
            return p;
        }

        /// <summary>
        /// Returns null when the channel is hidden. Otherwise it scales the buffer to its own
        /// minimum and maximum, so each curve fills the same band whatever its units. The result is
        /// an open, unfilled polyline that breaks at missing slots.
        /// </summary>
        private Path draw_curve(SolidColorBrush color, float[] array, float array_min, bool show)
        {
            if (show)
            {
                var path = new Path();
                Point[] point = new Point[(int)CONST.BUF_SIZE];
                path.Stroke = color;
                path.StrokeThickness = 1;
                var sg = new StreamGeometry();

                //1.计算比例
                float l_min = get_min(array, array_min);
                float l_max = get_max(array, array_min);
                // Keeps the span at least 0.1, so a flat curve does not divide by zero in h_seg.
                if (l_min + 0.1f > l_max)
                {
                    l_max = l_min + 0.1f;
                }
                float l_seg = l_max - l_min;
                double d_seg = ActualWidth / (double)CONST.BUF_SIZE; //X步进
                // Values map into the middle 80% of the height with 10% margins, putting l_max at
                // 0.1 × height and l_min at 0.9 × height. With height 100, l_min 0 and l_max 10,
                // h_seg is 8 and a value of 5 sits at y = 10 + 80 - 40 = 50.
                double h_seg = ActualHeight *0.8 / l_seg;

  
                for(int i=0;i<(int)CONST.BUF_SIZE;i++)
                {
                    if (array[i]>array_min)
                    {
                        point[i].X = i * d_seg;
                        point[i].Y = ActualHeight * 0.1 + ActualHeight*0.8 -(array[i] - l_min) * h_seg;
                    }
                    else
                    {
                        // -1 marks a slot at or below the threshold, so the drawing pass can split
                        // the line there.
                        point[i].Y = -1;
                    }
                }
                //3.用sg画
                bool bstart = false;
                using (StreamGeometryContext ctx = sg.Open())
                {
                    for (int i = 0; i<(int)CONST.BUF_SIZE;i++)
                    {
                        // Each run of valid slots becomes its own figure: a gap resets bstart, and
                        // the next valid point begins a new figure instead of joining across the
                        // gap. A run of one point gives a figure with no segments, which draws
                        // nothing.
                        if (point[i].Y!=-1)
                        {
                            if (!bstart)
                            {
                                bstart = true;
                                ctx.BeginFigure(point[i], false, false);
                            }
                            else{
                                ctx.LineTo(point[i], true, false);
                            }
                        }
                        else
                        {
                            bstart = false;
                        }
                    }
            
                }
                sg.FillRule = FillRule.Nonzero;

                // Freezing makes the geometry read-only before it is handed to the Path.
                sg.Freeze();

                path.Data = sg;
                return path;
            }
            return null;

        }

        private void draw_curve_v(ref DrawingContext drawingContext)
        {
            int i;
            Point p_1 = new Point();
            Point p_2 = new Point();
            if (show_v)
            {
                var pV = new Pen(v_color, 1);
                //2.查找数据范围
                float l_min = get_min(vbuf, minv);
                float l_max = get_max(vbuf, minv);
                if (l_min + 0.1f > l_max)
                {
                    l_max = l_min + 0.1f;
                }

                float l_seg = l_max - l_min;
        
                for (i = 0; i < (int)CONST.BUF_SIZE - 1; i++)
                {
                    if (vbuf[i] > minv && vbuf[i + 1] > minv)
                    {
                        p_1.X = (i / (double)CONST.BUF_SIZE) * ActualWidth;
                        p_2.X = (i + 1) / (double)CONST.BUF_SIZE * ActualWidth;
                        p_1.Y = ActualHeight - (vbuf[i] - l_min) / l_seg * ActualHeight;
                        p_2.Y = ActualHeight - (vbuf[i + 1] - l_min) / l_seg * ActualHeight;
                    }

                }
            }
        }

        private void draw_curve_a(ref DrawingContext drawingContext)
        {
            int i;
            Point p_1 = new Point();
            Point p_2 = new Point();
            if (show_a)
            {
                var pA = new Pen(a_color, 1);
                //2.查找数据范围
                float l_min = get_min(abuf, mina);
                float l_max = get_max(abuf, mina);
                if (l_min + 0.1f > l_max)
                {
                    l_max = l_min + 0.1f;
                }

                float l_seg = l_max - l_min;

                for (i = 0; i < (int)CONST.BUF_SIZE - 1; i++)
                {
                    if (abuf[i] > mina && abuf[i + 1] > mina)
                    {
                        p_1.X = (i / (double)CONST.BUF_SIZE) * ActualWidth;
                        p_2.X = (i + 1) / (double)CONST.BUF_SIZE * ActualWidth;
                        p_1.Y = ActualHeight - (abuf[i] - l_min) / l_seg * ActualHeight;
                        p_2.Y = ActualHeight - (abuf[i + 1] - l_min) / l_seg * ActualHeight;
                    }

                }

            }
        }

        private void draw_curve_w(ref DrawingContext drawingContext)
        {
            int i;
            Point p_1 = new Point();
            Point p_2 = new Point();
            if (show_w)
            {
                var pW = new Pen(w_color, 1);
                //2.查找数据范围
                float l_min = get_min(wbuf, minw);
                float l_max = get_max(wbuf, minw);
                if (l_min + 0.1f > l_max)
                {
                    l_max = l_min + 0.1f;
                }
                float l_seg = l_max - l_min;

                for (i = 0; i < (int)CONST.BUF_SIZE - 1; i++)
                {
                    if (wbuf[i] > minw && wbuf[i + 1] > minw)
                    {
                        p_1.X = (i / (double)CONST.BUF_SIZE) * ActualWidth;
                        p_2.X = (i + 1) / (double)CONST.BUF_SIZE * ActualWidth;
                        p_1.Y = ActualHeight - (wbuf[i] - l_min) / l_seg * ActualHeight;
                        p_2.Y = ActualHeight - (wbuf[i + 1] - l_min) / l_seg * ActualHeight;
                    }

                }

            }
        }

        private void draw_curve_t(ref DrawingContext drawingContext)
        {
            int i;
            Point p_1 = new Point();
            Point p_2 = new Point();
            if (show_t)
            {
                var pT = new Pen(t_color, 1);
                //2.查找数据范围
                float l_min = get_min(tbuf, mint);
                float l_max = get_max(tbuf, mint);
                if (l_min + 0.1f > l_max)
                {
                    l_max = l_min + 0.1f;
                }
                float l_seg = l_max - l_min;

                for (i = 0; i < (int)CONST.BUF_SIZE - 1; i++)
                {
                    if (tbuf[i] > mint && tbuf[i + 1] > mint)
                    {
                        p_1.X = (i / (double)CONST.BUF_SIZE) * ActualWidth;
                        p_2.X = (i + 1) / (double)CONST.BUF_SIZE * ActualWidth;
                        p_1.Y = ActualHeight - (tbuf[i] - l_min) / l_seg * ActualHeight;
                        p_2.Y = ActualHeight - (tbuf[i + 1] - l_min) / l_seg * ActualHeight;
                    }
                }

            }
        }


        //自绘
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Each render rebuilds the whole canvas from the current buffers, window and colours.
            drawcanvas();
        }

    }
}
