

/*
 * Part of the main window that turns recorded meter samples into chart data, takes decoded USB
 * packets and writes CSV exports. The two chart builders read the sample store online through its
 * mV, mA and T accessors. They fill the four parallel buffers chartv_buf, charta_buf, chartt_buf
 * and chartw_buf with CONST.dCHART_BUF points each, set time_axis, and hand off to
 * pop_chart_buf_to_ui. USB records arrive through on_usb_rev and update the current readings and
 * the rolling vbuf and abuf. export_csv reads the same chart buffers, so it writes whatever chart
 * was built last.
 */
using LiveCharts;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;

using MyControl;
using MyHidUsb;

using System;
using System.IO;

using System.Resources;
using WPFLocalizeExtension.Engine;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

using System.Windows.Threading;

using Page = System.Windows.Controls.Page;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;


namespace MeterUP
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Builds the chart from the online store in one of three ways. When not paused, it shows
        /// the newest samples, one per slot. When paused with first_pause false, it resamples the
        /// range selected by m_range. When paused with first_pause true, it leaves the buffers
        /// untouched and only redraws. If online.bMemOK is false it returns before
        /// pop_chart_buf_to_ui, so nothing is redrawn.
        /// </summary>
        private void pop_chart_buf_to_ui_from_online_real()
        {
            if (online.bMemOK == false)
            {
                return;
            }

            int i;
            int idx;
            int max_idx, min_idx;

            if (pause == true)
            {
                if (first_pause == false)
                {

                    // A range needs at least two samples to have distinct ends; with fewer, the
                    // else branch fills every slot with -100.
                    if (online.Cnt >= 2)
                    {

                        // The selection start and end are taken as fractions of m_range.Range and
                        // applied to the last valid index, Cnt - 1.
                        min_idx = (int)(m_range.StartPerent / m_range.Range * (online.Cnt - 1));
                        max_idx = (int)(m_range.EndPercent / m_range.Range * (online.Cnt - 1));

                        // Keeps max_idx at least 1; since Cnt is at least 2 in this branch, index
                        // 1 always exists.
                        if (max_idx < 1) max_idx = 1;

                        int step = max_idx - min_idx;
                        // dstep is how many source samples lie between neighbouring chart slots;
                        // slot 0 takes min_idx and the last slot takes max_idx. With a step of
                        // 2000 and dCHART_BUF of 1001, dstep is 2.0 and the interpolation branch
                        // is used.
                        float dstep = (float)step / (CONST.dCHART_BUF - 1);

                        // Up to two samples per slot, each slot is read by linear interpolation.
                        // Above that, each pair of slots summarises a bucket of samples by its
                        // minimum and maximum, so short spikes still show on the chart.
                        if (dstep <= 2.0f)//no need to get max and min
                        {
                            chartv_buf[0] = online.mV(min_idx) / 1000.0f;
                            charta_buf[0] = online.mA(min_idx) / 1000.0f;
                            chartt_buf[0] = online.T(min_idx) / 10.0f;
                            chartw_buf[0] = Math.Abs(chartv_buf[0] * charta_buf[0]);
                            for (i = 1; i < CONST.dCHART_BUF; i++)
                            {
                                // dx is the fractional source position of slot i, x is its whole
                                // part and fx is the weight of the next sample. With min_idx 10,
                                // dstep 0.5 and i 3, dx is 11.5, so the slot averages samples 11
                                // and 12 equally.
                                float dx = i * dstep + min_idx;
                                int x = (int)dx;


                                float fx = dx - x;
                                float ux = 1.0f - fx;

                                // Stops once x reaches max_idx, so x + 1 never goes past max_idx;
                                // slots left over are not rewritten in this pass, and the final
                                // slot is set from max_idx below.
                                if (x >= max_idx) break;

                                chartv_buf[i] = (ux * online.mV(x) + fx * online.mV(x + 1)) / 1000.0f;
                                charta_buf[i] = (ux * online.mA(x) + fx * online.mA(x + 1)) / 1000.0f;
                                chartt_buf[i] = (ux * online.T(x) + fx * online.T(x + 1)) / 10.0f;
                                // Power is the absolute product of the scaled voltage and current,
                                // so a negative product still plots as a positive value.
                                chartw_buf[i] = Math.Abs(chartv_buf[i] * charta_buf[i]);
                            }

                            // The last slot shows the sample at max_idx exactly, however the
                            // interpolation loop ended.
                            chartv_buf[CONST.dCHART_BUF - 1] = online.mV(max_idx) / 1000.0f;
                            charta_buf[CONST.dCHART_BUF - 1] = online.mA(max_idx) / 1000.0f;
                            chartt_buf[CONST.dCHART_BUF - 1] = online.T(max_idx) / 10.0f;
                            chartw_buf[CONST.dCHART_BUF - 1] = Math.Abs(chartv_buf[CONST.dCHART_BUF - 1] * charta_buf[CONST.dCHART_BUF - 1]);

                        }
                        else
                        {
                            chartv_buf[0] = online.mV(min_idx) / 1000.0f;
                            charta_buf[0] = online.mA(min_idx) / 1000.0f;
                            chartt_buf[0] = online.T(min_idx) / 10.0f;
                            chartw_buf[0] = Math.Abs(chartv_buf[0] * charta_buf[0]);

                            // Sample min_idx is already in slot 0, so the first bucket starts one
                            // sample later.
                            int buf_start = min_idx + 1;

                            ValueIdx max_v;
                            ValueIdx min_v;
                            ValueIdx max_a;
                            ValueIdx min_a;
                            ValueIdx max_t;
                            ValueIdx min_t;
                            ValueIdx max_w;
                            ValueIdx min_w;
                            // Each pass fills slots i and i + 1 from samples buf_start up to, but
                            // not including, vl. With min_idx 0 and dstep 10, the pass for i 1
                            // scans samples 1 to 19 and the pass for i 3 scans samples 20 to 39.
                            for (i = 1; i < CONST.dCHART_BUF; i += 2)
                            {
                                int vl;

                                vl = (int)((i + 1) * dstep + min_idx);
                                // Clamps the bucket end to Cnt so the scan never asks for a sample
                                // beyond those stored.
                                if (vl > online.Cnt) vl = online.Cnt;

                                // Every tracker starts at the bucket's first sample, so a bucket
                                // with one sample gives that value as both its minimum and
                                // maximum.
                                min_v.idx = buf_start;
                                min_v.value = online.mV(buf_start);

                                max_v.idx = buf_start;
                                max_v.value = online.mV(buf_start);

                                min_a.idx = buf_start;
                                min_a.value = online.mA(buf_start);

                                max_a.idx = buf_start;
                                max_a.value = online.mA(buf_start);

                                max_t.idx = buf_start;
                                max_t.value = online.T(buf_start);

                                min_t.idx = buf_start;
                                min_t.value = online.T(buf_start);

                                min_w.idx = buf_start;
                                // Power is tracked from the raw mV and mA of the same sample and
                                // scaled further down; the float cast makes the multiplication
                                // floating-point.
                                min_w.value = Math.Abs((float)online.mV(buf_start) * online.mA(buf_start));
                                max_w = min_w;

                                for (int j = buf_start + 1; j < vl; j++)
                                {
                                    // The else-if means a sample that sets a new minimum is not
                                    // also tested against the maximum, which loses nothing because
                                    // a new minimum cannot exceed the current maximum.
                                    if (online.mV(j) < min_v.value)
                                    {
                                        min_v.value = online.mV(j);
                                        min_v.idx = j;
                                    }
                                    else if (online.mV(j) > max_v.value)
                                    {
                                        max_v.value = online.mV(j);
                                        max_v.idx = j;
                                    }

                                    if (online.mA(j) < min_a.value)
                                    {

                                        min_a.value = online.mA(j);
                                        min_a.idx = j;

                                    }
                                    else if (online.mA(j) > max_a.value)
                                    {
                                        max_a.value = online.mA(j);
                                        max_a.idx = j;
                                    }

                                    if (online.T(j) < min_t.value)
                                    {
                                        min_t.value = online.T(j);
                                        min_t.idx = j;
                                    }
                                    else if (online.T(j) > max_t.value)
                                    {
                                        max_t.value = online.T(j);
                                        max_t.idx = j;
                                    }
                                    // W from V and A of the same sample
                                    float w = Math.Abs((float)online.mV(j) * online.mA(j));
                                    if (w < min_w.value) { min_w.value = w; min_w.idx = j; }
                                    else if (w > max_w.value) { max_w.value = w; max_w.idx = j; }
                                }




                                // The two slots are written in the order in which the extremes
                                // occurred, so a rise then a fall inside the bucket still plots as
                                // a rise then a fall. When both indices are equal, the minimum
                                // goes first.
                                if (min_v.idx <= max_v.idx)
                                {
                                    chartv_buf[i] = min_v.value / 1000.0f;
                                    chartv_buf[i + 1] = max_v.value / 1000.0f;
                                }
                                else
                                {
                                    chartv_buf[i + 1] = min_v.value / 1000.0f;
                                    chartv_buf[i] = max_v.value / 1000.0f;
                                }

                                if (min_a.idx <= max_a.idx)
                                {
                                    charta_buf[i] = min_a.value / 1000.0f;
                                    charta_buf[i + 1] = max_a.value / 1000.0f;
                                }
                                else
                                {
                                    charta_buf[i + 1] = min_a.value / 1000.0f;
                                    charta_buf[i] = max_a.value / 1000.0f;
                                }

                                if (min_t.idx <= max_t.idx)
                                {
                                    chartt_buf[i] = min_t.value / 10.0f;
                                    chartt_buf[i + 1] = max_t.value / 10.0f;
                                }
                                else
                                {
                                    chartt_buf[i + 1] = min_t.value / 10.0f;
                                    chartt_buf[i] = max_t.value / 10.0f;
                                }

                                // Power uses the same ordering. Dividing the mV times mA product
                                // by 1,000,000 matches the volts-times-amps values used elsewhere;
                                // for example, 5000 mV and 2000 mA give 10.
                                chartw_buf[i] = ((min_w.idx <= max_w.idx) ? min_w.value : max_w.value) / 1000000.0f;
                                chartw_buf[i + 1] = ((min_w.idx <= max_w.idx) ? max_w.value : min_w.value) / 1000000.0f;

                                // The next bucket starts at vl, the first sample this one did
                                // not scan.
                                buf_start = vl;

                            }

                            // The last slot is overwritten with the exact sample at max_idx,
                            // whatever the bucket loop left there.
                            chartv_buf[CONST.dCHART_BUF - 1] = online.mV(max_idx) / 1000.0f;
                            charta_buf[CONST.dCHART_BUF - 1] = online.mA(max_idx) / 1000.0f;
                            chartt_buf[CONST.dCHART_BUF - 1] = online.T(max_idx) / 10.0f;
                            chartw_buf[CONST.dCHART_BUF - 1] = Math.Abs(chartv_buf[CONST.dCHART_BUF - 1] * charta_buf[CONST.dCHART_BUF - 1]);
                        }


                        // time_axis receives the sample period, the number of samples one slot
                        // spans, and the index of the first shown sample offset by
                        // online.CoverSum. For min_idx 200, max_idx 600 and dCHART_BUF 201,
                        // samp_span is 2.
                        time_axis.samp_time = samp_time;
                        time_axis.samp_span = (float)(max_idx - min_idx) / (CONST.dCHART_BUF - 1);
                        time_axis.start_samp = min_idx + online.CoverSum;
                    }
                    else
                    {
                        // -100 is written into every slot when there is nothing to plot; the live
                        // view below uses the same placeholder for unfilled slots.
                        for (i = 0; i < CONST.dCHART_BUF; i++)
                        {
                            chartv_buf[i] = -100.0f;
                            charta_buf[i] = -100.0f;
                            chartt_buf[i] = -100.0f;
                            chartw_buf[i] = -100.0f;
                        }
                        time_axis.samp_time = samp_time;
                        time_axis.samp_span = 1.0f;
                        time_axis.start_samp = 0;
                    }
                }
            }
            else
            {

                // In live mode the window is the newest dCHART_BUF samples, or all of them when
                // there are fewer. With Cnt 1500 and dCHART_BUF 1000, idx is 1499 and min_idx is
                // 500.
                if (online.Cnt >= 1)
                {
                    if (online.Cnt >= CONST.dCHART_BUF)
                    {
                        idx = online.Cnt - 1;
                        min_idx = idx - (CONST.dCHART_BUF - 1);
                    }
                    else
                    {
                        min_idx = 0;
                        idx = online.Cnt - 1;
                    }
                }
                else
                {
                    // With no samples both ends are 0, and the Cnt guard in the copy loop keeps
                    // sample 0 from being read.
                    min_idx = 0;
                    idx = 0;
                }

                int off;


                off = 0;
                // Copies one sample per slot with no resampling, scaling mV and mA by 1/1000 and T
                // by 1/10.
                for (i = min_idx; i <= idx && online.Cnt >= 1; i++)
                {
                    chartv_buf[off] = online.mV(i) / 1000.0f;
                    charta_buf[off] = online.mA(i) / 1000.0f;
                    chartt_buf[off] = online.T(i) / 10.0f;
                    chartw_buf[off] = Math.Abs(chartv_buf[off] * charta_buf[off]);
                    off++;
                }
                // Slots after the copied samples get the -100 placeholder, so a short record fills
                // the chart from the left.
                for (; off < CONST.dCHART_BUF; off++)
                {
                    chartv_buf[off] = -100.0f;
                    charta_buf[off] = -100.0f;
                    chartt_buf[off] = -100.0f;
                    chartw_buf[off] = -100.0f;
                }

                // Each slot here is exactly one sample, so samp_span is 1.
                time_axis.samp_time = samp_time;
                time_axis.samp_span = 1.0f;
                time_axis.start_samp = min_idx + online.CoverSum;
            }


            pop_chart_buf_to_ui();
        }

        /// <summary>
        /// Builds the chart from the part of the whole online store selected by m_range, where
        /// StartPerent and EndPercent are percentages of Cnt. Unlike the method above, it ignores
        /// the pause state and always redraws. With two or fewer samples, or when bMemOK is false,
        /// every slot is set to -100.
        /// </summary>
        private void pop_chart_buf_to_ui_from_online_allscan()
        {

            if (online.bMemOK == false || online.Cnt <= 2)
            {
                for (int ax = 0; ax < CONST.dCHART_BUF; ax++)
                {
                    chartv_buf[ax] = -100.0f;
                    charta_buf[ax] = -100.0f;
                    chartt_buf[ax] = -100.0f;
                    chartw_buf[ax] = -100.0f;
                }
                pop_chart_buf_to_ui();
                return;
            }
            int i;
            int max_idx, min_idx;


            {

                // For StartPerent 25, EndPercent 75 and Cnt 1001, min_idx is 250 and max_idx is
                // (int)750.75 - 1 = 749. The -1 turns an end of 100 percent into the last index,
                // Cnt - 1.
                min_idx = (int)((m_range.StartPerent / 100.0) * online.Cnt);
                max_idx = (int)((m_range.EndPercent / 100.0) * online.Cnt) - 1;
                if (max_idx < 1) max_idx = 1;

                int step = max_idx - min_idx;
                float dstep = (float)step / (CONST.dCHART_BUF - 1);

                // Slot 0 is set here for both branches; the bucket branch writes it again with the
                // same values.
                chartv_buf[0] = online.mV(min_idx) / 1000.0f;
                charta_buf[0] = online.mA(min_idx) / 1000.0f;
                chartt_buf[0] = online.T(min_idx) / 10.0f;
                chartw_buf[0] = Math.Abs(chartv_buf[0] * charta_buf[0]);


                if (dstep <= 2.0f)//no need to get max and min
                {
                    for (i = 1; i < CONST.dCHART_BUF; i++)
                    {
                        float dx = i * dstep + min_idx;
                        int x = (int)dx;


                        float fx = dx - x;
                        float ux = 1.0f - fx;

                        // Stops when x passes max_idx - 1, the last position whose neighbour x + 1
                        // is still within max_idx.
                        if (x > (max_idx - 1)) break;


                        chartv_buf[i] = (ux * online.mV(x) + fx * online.mV(x + 1)) / 1000.0f;
                        charta_buf[i] = (ux * online.mA(x) + fx * online.mA(x + 1)) / 1000.0f;
                        chartt_buf[i] = (ux * online.T(x) + fx * online.T(x + 1)) / 10.0f;
                        chartw_buf[i] = Math.Abs(chartv_buf[i] * charta_buf[i]);
                    }

                }
                else
                {

                    chartv_buf[0] = online.mV(min_idx) / 1000.0f;
                    charta_buf[0] = online.mA(min_idx) / 1000.0f;
                    chartt_buf[0] = online.T(min_idx) / 10.0f;
                    chartw_buf[0] = Math.Abs(chartv_buf[0] * charta_buf[0]);

                    int buf_start = min_idx + 1;

                    ValueIdx max_v;
                    ValueIdx min_v;
                    ValueIdx max_a;
                    ValueIdx min_a;
                    ValueIdx max_t;
                    ValueIdx min_t;
                    ValueIdx max_w;
                    ValueIdx min_w;
                    // Uses the same bucket scheme as the paused view: each pass scans samples
                    // buf_start up to vl and writes their minimum and maximum into slots i and i +
                    // 1, in order of occurrence.
                    for (i = 1; i < CONST.dCHART_BUF; i += 2)
                    {
                        int vl;

                        vl = (int)((i + 1) * dstep + min_idx);
                        if (vl > online.Cnt) vl = online.Cnt;

                        min_v.idx = buf_start;
                        min_v.value = online.mV(buf_start);

                        max_v.idx = buf_start;
                        max_v.value = online.mV(buf_start);

                        min_a.idx = buf_start;
                        min_a.value = online.mA(buf_start);

                        max_a.idx = buf_start;
                        max_a.value = online.mA(buf_start);

                        max_t.idx = buf_start;
                        max_t.value = online.T(buf_start);

                        min_t.idx = buf_start;
                        min_t.value = online.T(buf_start);

                        min_w.idx = buf_start;
                        min_w.value = Math.Abs((float)online.mV(buf_start) * online.mA(buf_start));
                        max_w = min_w;

                        for (int j = buf_start + 1; j < vl; j++)
                        {
                            if (online.mV(j) < min_v.value)
                            {
                                min_v.value = online.mV(j);
                                min_v.idx = j;
                            }
                            else if (online.mV(j) > max_v.value)
                            {
                                max_v.value = online.mV(j);
                                max_v.idx = j;
                            }

                            if (online.mA(j) < min_a.value)
                            {

                                min_a.value = online.mA(j);
                                min_a.idx = j;

                            }
                            else if (online.mA(j) > max_a.value)
                            {
                                max_a.value = online.mA(j);
                                max_a.idx = j;
                            }

                            if (online.T(j) < min_t.value)
                            {
                                min_t.value = online.T(j);
                                min_t.idx = j;
                            }
                            else if (online.T(j) > max_t.value)
                            {
                                max_t.value = online.T(j);
                                max_t.idx = j;
                            }
                            // W from V and A of the same sample
                            float w = Math.Abs((float)online.mV(j) * online.mA(j));
                            if (w < min_w.value) { min_w.value = w; min_w.idx = j; }
                            else if (w > max_w.value) { max_w.value = w; max_w.idx = j; }
                        }




                        if (min_v.idx <= max_v.idx)
                        {
                            chartv_buf[i] = min_v.value / 1000.0f;
                            chartv_buf[i + 1] = max_v.value / 1000.0f;
                        }
                        else
                        {
                            chartv_buf[i + 1] = min_v.value / 1000.0f;
                            chartv_buf[i] = max_v.value / 1000.0f;
                        }

                        if (min_a.idx <= max_a.idx)
                        {
                            charta_buf[i] = min_a.value / 1000.0f;
                            charta_buf[i + 1] = max_a.value / 1000.0f;
                        }
                        else
                        {
                            charta_buf[i + 1] = min_a.value / 1000.0f;
                            charta_buf[i] = max_a.value / 1000.0f;
                        }

                        if (min_t.idx <= max_t.idx)
                        {
                            chartt_buf[i] = min_t.value / 10.0f;
                            chartt_buf[i + 1] = max_t.value / 10.0f;
                        }
                        else
                        {
                            chartt_buf[i + 1] = min_t.value / 10.0f;
                            chartt_buf[i] = max_t.value / 10.0f;
                        }

                        chartw_buf[i] = ((min_w.idx <= max_w.idx) ? min_w.value : max_w.value) / 1000000.0f;
                        chartw_buf[i + 1] = ((min_w.idx <= max_w.idx) ? max_w.value : min_w.value) / 1000000.0f;

                        buf_start = vl;

                    }
                }

                // Both branches end with the exact sample at max_idx in the last slot.
                chartv_buf[CONST.dCHART_BUF - 1] = online.mV(max_idx) / 1000.0f;
                charta_buf[CONST.dCHART_BUF - 1] = online.mA(max_idx) / 1000.0f;
                chartt_buf[CONST.dCHART_BUF - 1] = online.T(max_idx) / 10.0f;
                chartw_buf[CONST.dCHART_BUF - 1] = Math.Abs(chartv_buf[CONST.dCHART_BUF - 1] * charta_buf[CONST.dCHART_BUF - 1]);
            }

            pop_chart_buf_to_ui();



        }


        /// <summary>
        /// Appends dat to a fixed buffer of CONST.dBUF_SIZE entries. While idx is below the size,
        /// the value goes at idx and idx advances. Once the buffer is full, every entry moves one
        /// place toward 0, dropping buf[0], and dat goes into the last slot while idx stays at
        /// dBUF_SIZE. With a size of 4 holding 1,2,3,4, pushing 5 leaves 2,3,4,5.
        /// </summary>
        void push_buf(ref float[] buf, ref float dat, ref int idx)
        {
            int a;
            if (idx >= CONST.dBUF_SIZE)
            {
                for (a = 0; a < CONST.dBUF_SIZE - 1; a++)
                {
                    buf[a] = buf[a + 1];
                }
                buf[CONST.dBUF_SIZE - 1] = dat;
            }
            else
            {
                buf[idx] = dat;
                idx++;
            }
        }


        /// <summary>
        /// Copies a decoded MeterData record into the window's current-reading fields, then appends
        /// voltage and current to the rolling vbuf and abuf.
        /// </summary>
        void pushUSBDat(ref MeterData dat)
        {
            cur_v = dat.vol;
            cur_a = dat.cur;
            cur_t = dat.TempOut;
            cur_dp = dat.dp;
            cur_dm = dat.dm;
            mAh = dat.Ah;
            wh = dat.Wh;
            recGrp = dat.RecGrp;
            runTime = dat.RunTime;
            recTime = dat.RecTime;

            // push_cal_v and push_cal_a receive cur_v and cur_a by reference before buffering, so
            // any change they make is what vbuf and abuf store.
            push_cal_v(ref cur_v);
            push_cal_a(ref cur_a);
            push_buf(ref vbuf, ref cur_v, ref vbuf_idx);
            push_buf(ref abuf, ref cur_a, ref abuf_idx);

            // cnt counts every record pushed, whether or not the rolling buffers are already full.
            cnt++;
        }

        /// <summary>
        /// Handles only packets whose command is CMD_TMEM_REQ_RD; any other packet is ignored here
        /// and is not passed to hid.delete_usb_pact.
        /// </summary>
        public unsafe void OnUsbRecive(USBPac read)
        {
            if (read.pac.command == (byte)CMD.CMD_TMEM_REQ_RD)
            {
                MeterData adc;
                // Copies sizeof(MeterData) raw bytes from the packet buffer over the stack struct,
                // so the packet bytes are read directly as MeterData fields.
                Mem.memcpy(&adc, read.pac.buf, sizeof(MeterData));

                pushUSBDat(ref adc);
                // The packet is released only after its data has been copied and pushed.
                hid.delete_usb_pact(ref read);

            }
        }



        /// <summary>
        /// Forwards each received packet, then stamps usb_last_tran_time with
        /// Environment.TickCount. TickCount is the millisecond count since system start, held in an
        /// int that wraps after about 24.9 days.
        /// </summary>
        void on_usb_rev(ref USBPac value)
        {
            OnUsbRecive(value);


            usb_last_tran_time = Environment.TickCount;

        }


        /// <summary>
        /// Returns true when sn equals the string form of any entry in u3blacklist, stopping at the
        /// first match; an empty list gives false. The comparison is exact and case-sensitive. The
        /// five methods below follow the same pattern, each with its own list.
        /// </summary>
        bool u3_black_check(ref string sn)
        {
            int i;
            bool res = false;
            for(i=0;i<u3blacklist.Length;i++)
            {
                if(u3blacklist[i].ToString()==sn)
                {
                    res = true;
                    break;
                }
            }


            return res;
        }
        bool a2_black_check(ref string sn)
        {
            int i;
            bool res = false;
            for (i = 0; i < a2blacklist.Length; i++)
            {
                if (a2blacklist[i].ToString() == sn)
                {
                    res = true;
                    break;
                }
            }


            return res;
        }
        bool a2l_black_check(ref string sn)
        {
            int i;
            bool res = false;
            for (i = 0; i < a2lblacklist.Length; i++)
            {
                if (a2lblacklist[i].ToString() == sn)
                {
                    res = true;
                    break;
                }
            }


            return res;
        }
        bool a2c_black_check(ref string sn)
        {
            int i;
            bool res = false;
            for (i = 0; i < a2cblacklist.Length; i++)
            {
                if (a2cblacklist[i].ToString() == sn)
                {
                    res = true;
                    break;
                }
            }


            return res;
        }
        bool c4_black_check(ref string sn)
        {
            int i;
            bool res = false;
            for (i = 0; i < c4blacklist.Length; i++)
            {
                if (c4blacklist[i].ToString() == sn)
                {
                    res = true;
                    break;
                }
            }


            return res;
        }
        bool u3l_black_check(ref string sn)
        {
            int i;
            bool res = false;
            for (i = 0; i < u3lblacklist.Length; i++)
            {
                if (u3lblacklist[i].ToString() == sn)
                {
                    res = true;
                    break;
                }
            }


            return res;
        }

        /// <summary>
        /// Asks for a CSV path and writes the offline record to it, returning true only when the
        /// whole file was written. Cancelling the dialog writes nothing and returns false. The
        /// chosen path is kept in save_offline_path even if writing then fails. Messages go through
        /// Dispatcher.Invoke so they are shown on the UI thread.
        /// </summary>
        unsafe bool save_offline_file()
        {
            bool res = false;
            var dlg = new SaveFileDialog { Filter = "csv|*.csv" };
            bool? dialogResult = dlg.ShowDialog();

            if (dialogResult == true)
            {

                string path = dlg.FileName;
                save_offline_path = path;



                string str;
                int i;
                int samp;
                float vol;
                float cur;
                float pwr;
                float temp;

                FileStream fs = null;
                StreamWriter sw = null;
                try
                {
                    // OpenOrCreate keeps an existing file, so SetLength(0) below truncates it
                    // before writing. FileShare.ReadWrite lets others open the file while it is
                    // being written.
                    fs = new(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);

                    if (fs != null)
                    {
                        sw = new StreamWriter(fs);

                        fs.SetLength(0);
                        sw.Flush();
                        sw.BaseStream.Seek(0, SeekOrigin.Begin);

                        // samp is the time between records in milliseconds, spreading rec_hour
                        // hours evenly over rec_max records; 24 hours over 86400 records gives
                        // 1000 ms.
                        samp = (int)((offline.rec_hour * 3600 * 1000) / offline.rec_max);

                        str = "SUM," + offline.rec_sum.ToString();
                        sw.WriteLine(str);
                        // TotalTime shows only the rec_hour field, with minutes and seconds fixed
                        // at zero.
                        str = "TotalTime," + String.Format("{0:D4}:{1:D2}:{2:D2}", offline.rec_hour, 0, 0);
                        sw.WriteLine(str);
                        str = "SampTime(ms)," + samp.ToString();
                        sw.WriteLine(str);
                        str = "DateTime, " + DateTime.Now.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss");
                        sw.WriteLine(str);
                        sw.WriteLine("Time(hh:mm:ss:ms),Voltage(V),Current(A),Power(W),Temperature");

                        for (i = 0; i < offline.rec_sum; i++)
                        {
                            // Offline voltage and current are scaled by 1/1000 like the online
                            // ones, while vat[i].t is written without scaling.
                            vol = offline.vat[i].mV / 1000.0f;
                            cur = offline.vat[i].mA / 1000.0f;
                            pwr = vol * cur;
                            temp = offline.vat[i].t;


                            if (pwr < 0.0f)
                            {
                                pwr = -pwr;
                            }
                            // The row's time is i * samp milliseconds split into hours, minutes,
                            // seconds and milliseconds; record 3725 at 1000 ms becomes
                            // "01:02:05:000".
                            str = String.Format("\"{0:D2}:{1:D2}:{2:D2}:{3:D3}\"", (i * samp) / 1000 / 3600, ((i * samp) / 1000 % 3600) / 60, ((i * samp) / 1000) % 60, ((i * samp)) % 1000);

                            str = str + ",";
                            // Each value is formatted with three decimals and cut to five
                            // characters, so 3.3 becomes 3.300 and 12.345 becomes 12.34.
                            str = str + " " + vol.ToString("0.000").Substring(0, 5) + ",";
                            str = str + " " + cur.ToString("0.000").Substring(0, 5) + ",";
                            str = str + " " + pwr.ToString("0.000").Substring(0, 5) + ",";

                            // Temperatures below -40 are written as -- instead of a number.
                            if (temp < -40.0f)
                            {
                                str = str + "--";
                            }
                            else
                            {
                                str = str + " " + temp.ToString("0.0").Substring(0, 3);
                            }

                            sw.WriteLine(str);

                        }
                        // After a normal close both references are set to null, so the finally
                        // block does not close them a second time.
                        sw.Flush();
                        sw.Close();
                        fs.Close();

                        fs = null;
                        sw = null;
                        this.Dispatcher.Invoke(() =>
                        {
                            this.ShowModalMessageExternal(_lang("_save_ok"), path);
                        });
                        
                        res = true;
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            this.ShowModalMessageExternal(_lang("_fail"), _lang("_open_create_file_fail"));
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from opening the file, is shown with its
                    // message and leaves the result false.
                    this.Dispatcher.Invoke(() =>
                    {
                        this.ShowModalMessageExternal(_lang("_exception_info"), ex.Message);
                    });

                }
                finally
                {
                    // Runs with non-null streams only when writing stopped early; it flushes and
                    // closes whatever was opened.
                    if (sw != null)
                    {
                        sw.Flush();
                        sw.Close();

                    }

                    if (fs != null)
                    {
                        fs.Close();
                    }

                }
            }

            return res;
        }
        /// <summary>
        /// Asks for a CSV path and writes every sample of the online store, using the same layout,
        /// messages and cleanup as the offline file.
        /// </summary>
        bool save_online_file()
        {
            bool res = false;

            var dlg = new SaveFileDialog { Filter = "csv|*.csv" };
            bool? dialogResult = dlg.ShowDialog();




            if (dialogResult == true)
            {
                string path = dlg.FileName;

                string str;
                int i;
                float vol;
                float cur;
                float pwr;
                int sample_ms;
                float temp;
                FileStream fs = null;
                StreamWriter sw = null;


                // The count is read once, so the SUM line and the row loop use the same number.
                int sum = online.Cnt;
                try
                {
                    fs = new(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);

                    if (fs != null)
                    {
                        sw = new StreamWriter(fs);

                        fs.SetLength(0);
                        sw.Flush();
                        sw.BaseStream.Seek(0, SeekOrigin.Begin);

                        // sample_ms is the total duration: samp_time milliseconds per sample times
                        // the count. For example, 360000 samples at 10 ms give 3600000 ms, written
                        // as 0001:00:00.
                        sample_ms = (int)(samp_time * sum);

                        str = "SUM," + sum.ToString();
                        sw.WriteLine(str);
                        str = "TotalTime," + String.Format("{0:D4}:{1:D2}:{2:D2}", (sample_ms / 1000) / 3600, ((sample_ms / 1000) % 3600) / 60, (sample_ms / 1000) % 60);

                        sw.WriteLine(str);
                        str = "SampTime(ms)," + samp_time.ToString();
                        sw.WriteLine(str);
                        str = "DateTime, " + DateTime.Now.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss");
                        sw.WriteLine(str);
                        sw.WriteLine("Time(hh:mm:ss:ms),Voltage(V),Current(A),Power(W),Temperature");
                        for (i = 0; i < sum; i++)
                        {
                            vol = online.mV(i) / 1000.0f;
                            cur= online.mA(i) / 1000.0f;
                            pwr = Math.Abs(vol * cur);
                            // Unlike the offline file, temperature here is T divided by 10.
                            temp = online.T(i) / 10.0f;

                            // Each row's time is computed from i * samp_time directly, not by
                            // adding up previous rows, so rounding does not build up over a long
                            // record.
                            str = String.Format("\"{0:D2}:{1:D2}:{2:D2}:{3:D3}\"", (int)((i * samp_time)/1000) / 3600, (int)((i * samp_time)/1000) % 3600 / 60, (int)((i * samp_time)/1000) % 60, (int)((i * samp_time)%1000));
                            str = str + ",";

                            str = str + " " + vol.ToString("0.000").Substring(0, 5) + ",";
                            str = str + " " + cur.ToString("0.000").Substring(0, 5) + ",";
                            str = str + " " + pwr.ToString("0.000").Substring(0, 5) + ",";

                            if (temp < -40.0f)
                            {
                                str = str + "--";
                            }
                            else
                            {
                                str = str + " " + temp.ToString("0.0").Substring(0, 3);
                            }

                            sw.WriteLine(str);

                        }
                        sw.Flush();
                        sw.Close();
                        fs.Close();


                        fs = null;
                        sw = null;

                        this.Dispatcher.Invoke(() =>
                        {
                            this.ShowModalMessageExternal(_lang("_save_ok"), path);
                        });
                        
                        res = true;
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            this.ShowModalMessageExternal(_lang("_fail"), _lang("_open_create_file_fail"));
                        });
                    }
                }
                catch (Exception ex)
                {

                    this.Dispatcher.Invoke(() =>
                    {
                        this.ShowModalMessageExternal(_lang("_exception_info"), ex.Message);
                    });
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Flush();
                        sw.Close();

                    }

                    if (fs != null)
                    {
                        fs.Close();
                    }

                }
            }
            return res;
        }

        /// <summary>
        /// Writes the current chart buffers to path as CSV: the column header and chartbuf_cnt
        /// rows, each row timed at i * samp_time. FileMode.Create replaces any existing file. There
        /// is no dialog or try block here, so an I/O exception reaches the caller.
        /// </summary>
        void export_csv(string path)
        {

            string str;


            FileStream fs = new(path, FileMode.Create);

            StreamWriter sw = new StreamWriter(fs);

            sw.Flush();
            sw.BaseStream.Seek(0, SeekOrigin.Begin);

            sw.WriteLine("Time(hh:mm:ss:ms),Voltage(V),Current(A),Power(W),Temperature");

            for (int i = 0; i < chartbuf_cnt; i++)
            {
                str = String.Format("\"{0:D2}:{1:D2}:{2:D2}:{3:D3}\"", (int)((i* samp_time) / 1000) / 3600, (int)((i* samp_time) / 1000) % 3600 / 60, (int)((i * samp_time) / 1000) % 60, (int)((i * samp_time) % 1000));


                str = str + ",";
                // Chart values are already scaled, so they are formatted with four decimals and
                // cut to six characters; 3.3 becomes 3.3000.
                str = str + chartv_buf[i].ToString("0.0000").Substring(0, 6) + ",";
                str = str + charta_buf[i].ToString("0.0000").Substring(0, 6) + ",";
                {
                    // Power is recomputed from the stored voltage and current rather than read
                    // from chartw_buf, and made positive.
                    float p = chartv_buf[i] * charta_buf[i];
                    if (p < 0.0f)
                    {
                        p = -p;
                    }
                    str = str + p.ToString("0.0000").Substring(0, 6) + ",";
                }

                // Temperatures below -40, which include the -100 placeholder, are written as --.
                if (chartt_buf[i] < -40.0f)
                {
                    str = str + "--";
                }
                else
                {
                    // Two decimals cut to four characters, so 25.5 is written as 25.5 and 5.25 as
                    // 5.25.
                    str = str + chartt_buf[i].ToString("0.00").Substring(0, 4);
                }

                sw.WriteLine(str);
                
            }
            sw.Flush();
            sw.Close();
            fs.Close();

        }


    }
}
