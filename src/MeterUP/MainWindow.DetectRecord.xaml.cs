/*
 * Runs two background loops that continue until close_flag is set. stateUpgrade checks every half
 * second which meter models are plugged in and not blacklisted. It builds a bit mark and takes the
 * model name and serial of the first model found. When the mark changes, it shows the name and
 * serial on the window before it publishes the new mark. record_task runs every 100 ms. It swaps
 * the double buffer and appends the records from the buffer it takes over to the cache file as
 * text lines. On request, it writes a CSV header followed by the whole cache file.
 */
using System;
using System.IO;
using System.Threading;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace MeterUP
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// 检测插入的电表：每0.5秒按 U3, A2, A2L, A2C, C4, U3L 查找，读取序列号和固件版本，
        /// 黑名单中的序列号不连接。标记变化时先显示型号和序列号，再更新devmark。
        /// </summary>
        unsafe private void stateUpgrade()
        {
            MyHidUsb.USBHID dev = new MyHidUsb.USBHID();
            while (!close_flag)
            {
                // mark is rebuilt from zero on every pass, so an unplugged model's bit disappears
                // on the next pass.
                uint mark = 0;
                string name = "", sn = "";
                if (probe_dev(dev, DeviceInfo.USBMeter.U3Info, ref u3sn, ref u3version) && !u3_black_check(ref u3sn)) plug_dev(ref mark, ENUM_USB_DEV.U3, DeviceInfo.USBMeter.U3Info, u3sn, ref name, ref sn);
                if (probe_dev(dev, DeviceInfo.USBMeter.A2Info, ref a2sn, ref a2version) && !a2_black_check(ref a2sn)) plug_dev(ref mark, ENUM_USB_DEV.A2, DeviceInfo.USBMeter.A2Info, a2sn, ref name, ref sn);
                if (probe_dev(dev, DeviceInfo.USBMeter.A2LInfo, ref a2lsn, ref a2lversion) && !a2l_black_check(ref a2lsn)) plug_dev(ref mark, ENUM_USB_DEV.A2L, DeviceInfo.USBMeter.A2LInfo, a2lsn, ref name, ref sn);
                if (probe_dev(dev, DeviceInfo.USBMeter.A2CInfo, ref a2csn, ref a2cversion) && !a2c_black_check(ref a2csn)) plug_dev(ref mark, ENUM_USB_DEV.A2C, DeviceInfo.USBMeter.A2CInfo, a2csn, ref name, ref sn);
                if (probe_dev(dev, DeviceInfo.USBMeter.C4Info, ref c4sn, ref c4version) && !c4_black_check(ref c4sn)) plug_dev(ref mark, ENUM_USB_DEV.C4, DeviceInfo.USBMeter.C4Info, c4sn, ref name, ref sn);
                if (probe_dev(dev, DeviceInfo.USBMeter.U3LInfo, ref u3lsn, ref u3lversion) && !u3l_black_check(ref u3lsn)) plug_dev(ref mark, ENUM_USB_DEV.U3L, DeviceInfo.USBMeter.U3LInfo, u3lsn, ref name, ref sn);
                if (mark != devmark)
                {
                    // USB_Ctrl reads the name and serial when it sees the new mark
                    base.Dispatcher.Invoke(() =>
                    {
                        // Invoke is synchronous, so the labels hold the new name and serial before
                        // devmark changes.
                        m_dev_name.Content = name;
                        m_sn.Content = sn;
                    });
                    devmark = mark;
                }
                // OnClosing sets this event, so the loop wakes at once and sees close_flag instead
                // of waiting the full 500 ms.
                eventUpgrade.WaitOne(500);
            }
        }

        unsafe private bool probe_dev(MyHidUsb.USBHID dev, DeviceInfo.Info info, ref string sn, ref byte version)
        {
            dev.Init(info.usb_vid, info.usb_pid);
            if (!dev.isExist())
            {
                return false;
            }
            // The buffer holds 64 chars. The 128 passed to the call is its length in bytes.
            char* buf = stackalloc char[64];
            // new string(char*) reads up to the first null char. If reading the serial fails, the
            // serial becomes empty.
            sn = dev.GetSerialNumString(buf, 128) ? new string(buf) : "";
            // The version is cast to byte, so only its low 8 bits are kept.
            version = (byte)dev.getUSBVersion();
            return true;
        }

        private void plug_dev(ref uint mark, ENUM_USB_DEV bit, DeviceInfo.Info info, string dev_sn, ref string name, ref string sn)
        {
            // the first model found is the one USB_Ctrl connects
            if (mark == 0)
            {
                name = info.name;
                sn = dev_sn;
            }
            mark |= (uint)bit;
        }

        /// <summary>
        /// 录制写文件：每100ms把非当前缓冲的记录写入缓存文件；record_save_mark时把缓存存为CSV。
        /// </summary>
        unsafe private void record_task()
        {
            while (!close_flag)
            {
                Thread.Sleep(100);
                // The sampler is writing into this buffer. Flipping sel_buf1 hands the sampler the
                // other buffer, which was emptied on an earlier pass. After that, this buffer can
                // be read without racing the sampler.
                bool write_buf1 = record_buf.sel_buf1;     //写出的是切换前的当前缓冲
                if ((write_buf1 ? record_buf.buf1_cnt : record_buf.buf2_cnt) > 0)
                {
                    record_buf.sel_buf1 = !write_buf1;
                    VAT* buf = write_buf1 ? record_buf.buf1 : record_buf.buf2;
                    int n = write_buf1 ? record_buf.buf1_cnt : record_buf.buf2_cnt;
                    // Record index of the buffer's first entry, derived from the running total.
                    // For example, if all_cnt = 1000, the new buffer already has 3 records and n =
                    // 100, the first record written is record 897.
                    long first = record_buf.all_cnt - (write_buf1 ? record_buf.buf2_cnt : record_buf.buf1_cnt) - n;
                    for (int k = 0; k < n; k++)
                    {
                        long i = first + k;
                        float pwr = Math.Abs(buf[k].V * buf[k].A);
                        // Elapsed time is the record index times samp_time, in ms. For example, i
                        // = 3725 with samp_time = 1000 gives 3725000 ms, which is written as
                        // "01:02:05:000".
                        string str = String.Format("\"{0:D2}:{1:D2}:{2:D2}:{3:D3}\"", (int)((i * samp_time) / 1000) / 3600, (int)((i * samp_time) / 1000) % 3600 / 60, (int)((i * samp_time) / 1000) % 60, (int)((i * samp_time) % 1000));
                        // Each number is formatted with three decimals and cut to 5 characters.
                        // For example, 5.123 stays "5.123", but 12.345 becomes "12.34".
                        str = str + ", " + buf[k].V.ToString("0.000").Substring(0, 5) + ", " + buf[k].A.ToString("0.000").Substring(0, 5) + ", " + pwr.ToString("0.000").Substring(0, 5) + ",";
                        // Temperatures below -40 are written as "--".
                        str = str + ((buf[k].T < -40.0f) ? "--" : " " + buf[k].T.ToString("0.0").Substring(0, 3));
                        record_writer.WriteLine(str);
                    }
                    record_writer.Flush();
                    // The count is zeroed only after the buffer has been written out, so the
                    // buffer is empty when it becomes the sampler's target again.
                    if (write_buf1) record_buf.buf1_cnt = 0;
                    else record_buf.buf2_cnt = 0;
                }
                if (record_save_mark)
                {
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(record_save_path, false))
                        using (FileStream cache = new FileStream(record_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            uint s = record_buf.record_s;
                            sw.WriteLine("SUM," + record_buf.all_cnt.ToString());
                            // For example, record_s = 3725 is written as "0001:02:05".
                            sw.WriteLine("TotalTime," + String.Format("{0:D4}:{1:D2}:{2:D2}", s / 3600, s % 3600 / 60, s % 60));
                            sw.WriteLine("SampTime(ms)," + samp_time.ToString());
                            sw.WriteLine("DateTime, " + DateTime.Now.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss"));
                            sw.WriteLine("Time(hh:mm:ss:ms),Voltage(V),Current(A),Power(W),Temperature");
                            // The header is flushed first, so its text comes before the cache
                            // bytes that are copied straight onto the underlying stream.
                            sw.Flush();
                            cache.CopyTo(sw.BaseStream);
                        }
                        base.Dispatcher.Invoke(() =>
                        {
                            this.ShowModalMessageExternal(_lang("_save_ok"), record_save_path);
                        });
                    }
                    catch (Exception ex)
                    {
                        base.Dispatcher.Invoke(() =>
                        {
                            this.ShowModalMessageExternal(_lang("_exception_info"), ex.Message);
                        });
                    }
                    // The flag is cleared after both success and failure, so one request leads to
                    // at most one save attempt.
                    record_save_mark = false;
                }
            }
        }
    }
}
