/*
 * Holds the data shared between the sampling, recording, chart and file code: constants, packed
 * measurement records, and classes that own native memory blocks. onlineDat keeps live samples in
 * a ring of scaled integers, and it can overwrite the oldest samples once the ring is full.
 * RecordBuf gives two record buffers that the sampler and record_task fill and drain in turns.
 * CSV_Info holds records read from a file together with the selected range. Each class that
 * allocates with AllocHGlobal has a Release method, which frees the block and guards against a
 * second call.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace MeterUP
{
    public static class CONST
    {
        public const int dCAL_SIZE = 10;            //电压电流平均的包数
        public const int dBUF_SIZE = 100;
        /// <summary>
        /// CSV_Info.refresh_sel divides the selected range by dCHART_BUF - 1, which is 1000
        /// intervals between the chart points.
        /// </summary>
        public const int dCHART_BUF = 1001;         //曲线点数，须为奇数
        public const int dRECORD_NUM = 10000;       //每个录制缓冲的记录数
        public const int dCURVE_FONT_SIZE = 12;
    }

    public struct ValueIdx
    {
        public int idx;
        public float value;
    }

    //电压(V)、电流(A)、温度(℃)
    [StructLayout(LayoutKind.Sequential)]
    public struct VAT
    {
        public float V;
        public float A;
        public float T;
    }

    //离线记录：每条5字节
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OfflineVAT
    {
        /// <summary>
        /// Pack = 1 keeps the record at 2 + 2 + 1 = 5 bytes with no padding, so it can be copied
        /// directly from the meter's storage.
        /// </summary>
        public ushort mV;
        public short mA;
        public sbyte t;
    }

    /// <summary>
    /// The values are separate bits, so stateUpgrade can OR several models into one mark.
    /// </summary>
    [Flags]
    public enum ENUM_USB_DEV : ushort
    {
        U3 = 1,
        A2 = 2,
        A2L = 4,
        A2C = 8,
        C4 = 16,
        U3L = 32,
    }

    //Winmm timeSetEvent
    public enum fuEvent : uint
    {
        TIME_PERIODIC = 1,
    }
    /// <summary>
    /// The signature matches the callback that timeSetEvent in winmm expects.
    /// </summary>
    public delegate void TimerCallback(uint uTimerID, uint uMsg, UIntPtr dwUser, UIntPtr dw1, UIntPtr dw2);

    /// <summary>
    /// 实时采样：mV、mA、0.1℃，下标0为最早的一个
    /// </summary>
    public unsafe class onlineDat
    {
        private const int MAX = 1000000;
        private int* mv, ma, t;
        private int head;
        private long ms;
        public int Cnt;
        public int CoverSum;            //满后覆盖掉的总数
        public bool bMemOK;
        public bool EnableCover;

        public onlineDat(int id)
        {
            // One block holds three arrays of MAX ints each, for mV, mA and T. The ma and t
            // pointers point into the same block, so freeing mv frees all three.
            mv = (int*)Marshal.AllocHGlobal(MAX * sizeof(int) * 3);
            ma = mv + MAX;
            t = ma + MAX;
            bMemOK = true;
        }
        //采样间隔改变则重新开始
        public long samp_ms
        {
            get { return ms; }
            set
            {
                // Setting the same interval again keeps the existing data. A different interval
                // zeroes Cnt but leaves head where it is, and the next push writes at head.
                if (value != ms)
                {
                    Cnt = 0;
                    CoverSum = 0;
                }
                ms = value;
            }
        }
        public void push(float V, float A, float T)
        {
            // i is the slot after the newest sample. When the ring is full, i equals head, which
            // is the oldest sample.
            int i = (head + Cnt) % MAX;
            bool full = (Cnt >= MAX);
            if (full)
            {
                if (!EnableCover)
                {
                    // With EnableCover off, samples that arrive after the ring fills are dropped.
                    return;
                }
                //覆盖最早的一个，Cnt不变（曲线线程同时在读）
                head = (head + 1) % MAX;
                CoverSum++;
            }
            // Values are stored as rounded integers. For example, V = 5.1234 is stored as 5123 mV,
            // and T = 25.37 is stored as 254, in tenths.
            mv[i] = (int)MathF.Round(V * 1000);
            ma[i] = (int)MathF.Round(A * 1000);
            t[i] = (int)MathF.Round(T * 10);
            if (!full)
            {
                Cnt++;
            }
        }
        /// <summary>
        /// Callers pass a logical index from 0 to Cnt - 1. The index is offset from head and
        /// wrapped around MAX.
        /// </summary>
        public int mV(int i) { return mv[(head + i) % MAX]; }
        public int mA(int i) { return ma[(head + i) % MAX]; }
        public int T(int i) { return t[(head + i) % MAX]; }
        public void Release()
        {
            if (bMemOK)
            {
                bMemOK = false;
                Cnt = 0;
                Marshal.FreeHGlobal((IntPtr)mv);
            }
        }
    }

    /// <summary>
    /// 从电表读出的离线记录
    /// </summary>
    public unsafe class OfflineDat
    {
        private readonly byte def_hour;
        private readonly uint def_sum, def_max;
        public byte rec_hour;
        public uint rec_sum;
        public uint rec_max;
        public OfflineVAT* vat;

        public OfflineDat(byte rec_hour, uint rec_sum, uint rec_max)
        {
            def_hour = rec_hour;
            def_sum = rec_sum;
            def_max = rec_max;
            reset_all_para_to_default();
            // The buffer is sized for the largest offline.maxsum among all meter models: 352
            // records of 5 bytes. This lets one buffer serve whichever meter is attached.
            vat = (OfflineVAT*)Marshal.AllocHGlobal((int)DeviceInfo.USBMeter.All.Max(i => i.offline.maxsum) * sizeof(OfflineVAT));
        }
        /// <summary>
        /// Restores the values that were passed to the constructor.
        /// </summary>
        public void reset_all_para_to_default()
        {
            rec_hour = def_hour;
            rec_sum = def_sum;
            rec_max = def_max;
        }
        public void Release()
        {
            if (vat != null)
            {
                Marshal.FreeHGlobal((IntPtr)vat);
                vat = null;
            }
        }
    }

    /// <summary>
    /// 录制的双缓冲：采样写入sel_buf1选中的一个，record_task写出另一个
    /// </summary>
    public unsafe class RecordBuf
    {
        public VAT* buf1;
        public VAT* buf2;
        public int buf1_cnt;
        public int buf2_cnt;
        public int buf_max;
        public int all_cnt;
        /// <summary>
        /// volatile because the sampler and record_task read and flip it on different threads.
        /// </summary>
        public volatile bool sel_buf1 = true;
        public uint record_s;           //录制秒数

        public RecordBuf(int num)
        {
            buf_max = num;
            buf1 = (VAT*)Marshal.AllocHGlobal(num * sizeof(VAT));
            buf2 = (VAT*)Marshal.AllocHGlobal(num * sizeof(VAT));
        }
        public void Release()
        {
            if (buf1 != null)
            {
                Marshal.FreeHGlobal((IntPtr)buf1);
                Marshal.FreeHGlobal((IntPtr)buf2);
                buf1 = null;
                buf2 = null;
            }
        }
    }

    /// <summary>
    /// 打开的CSV文件：全部记录和选中的区间
    /// </summary>
    public unsafe class CSV_Info
    {
        public VAT* pVAT;
        public int sum;
        public int start_idx;
        public int end_idx;
        public float samp_span;         //曲线每点的记录数
        public int samp_time_in_ms;
        public string path;

        public CSV_Info(int sum, int samp_time_ms, string path)
        {
            set_para(sum, samp_time_ms, path);
        }
        public bool RequestMem(int n)
        {
            // Any previous block is freed first, so calling this again does not leak memory.
            Release();
            try
            {
                pVAT = (VAT*)Marshal.AllocHGlobal(n * sizeof(VAT));
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
            return true;
        }
        public void set_para(int sum, int samp_time_ms, string path)
        {
            this.sum = sum;
            samp_time_in_ms = samp_time_ms;
            this.path = path;
        }
        //区间限制在 0..sum-1 内，且起点在终点之前
        public void adjust_start_end(int start, int end)
        {
            // Both ends are first clamped into 0..sum-1. Then, if end is not after start, end is
            // moved one step forward, or start one step back when it is at the last record. With
            // sum = 100, (20, 10) becomes (20, 21) and (99, 50) becomes (49, 50). With sum = 1,
            // both ends stay at 0.
            start = Math.Clamp(start, 0, Math.Max(sum - 1, 0));
            end = Math.Clamp(end, 0, Math.Max(sum - 1, 0));
            if (end <= start)
            {
                if (start < sum - 1) end = start + 1;
                else start = Math.Max(end - 1, 0);
            }
            start_idx = start;
            end_idx = end;
        }
        public void refresh_sel()
        {
            // For example, with the range 0..9999, each chart point covers 9999 / 1000 = 9.999
            // records.
            samp_span = (float)(end_idx - start_idx) / (CONST.dCHART_BUF - 1);
        }
        public void refresh_all()
        {
            adjust_start_end(0, sum - 1);
        }
        public void Release()
        {
            if (pVAT != null)
            {
                Marshal.FreeHGlobal((IntPtr)pVAT);
                pVAT = null;
            }
        }
    }

    /// <summary>
    /// 曲线时间轴：实时模式，或打开文件时的起点、每点记录数、采样间隔
    /// </summary>
    public class TimeAxis
    {
        public bool brealmode = true;
        public long samp_time;
        public float samp_span = 1.0f;
        public int start_samp;

        /// <summary>
        /// Switches the chart from live mode to file mode, taking the start record, the number of
        /// records per point and the sample interval.
        /// </summary>
        public void set_to_off(int start, float span, long samp_time_ms)
        {
            brealmode = false;
            start_samp = start;
            samp_span = span;
            samp_time = samp_time_ms;
        }
    }
}
