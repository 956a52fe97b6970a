using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MyHidUsb;
using StandIn;
using Xunit;

namespace MeterUP.Tests
{
    // USBHID against the stand-in meter, linked as USB_Ctrl links it.
    public unsafe class UsbHidTests
    {
        static readonly StandInDeviceList list = new StandInDeviceList();
        /// <summary>
        /// Devices is static, so from here on every USBHID and USBHidCore in the test process
        /// enumerates only the meters plugged into this list.
        /// </summary>
        static UsbHidTests() { USBHidCore.Devices = list; }

        static void Wait(Func<bool> cond)
        {
            // Polls at most 150 times at 20 ms, about 3 s. It then checks the condition once more,
            // so a timeout fails as an assertion rather than passing silently.
            for (int i = 0; i < 150 && !cond(); i++) Thread.Sleep(20);
            Assert.True(cond());
        }

        /// <summary>
        /// The release defaults to 20; the old-firmware test passes 5. The job may replace
        /// usb_rev_cb, but it must keep deleting handled packets as the default callback does.
        /// </summary>
        static void WithMeter(Action<USBHID, StandInMeter> job, int release = 20)
        {
            var meter = new StandInMeter(DeviceInfo.USBMeter.U3Info, "123456", release);
            list.Plug(meter);
            var hid = new USBHID();
            hid.Init(DeviceInfo.USBMeter.U3Info.usb_vid, DeviceInfo.USBMeter.U3Info.usb_pid);
            hid.loadDeviceInfo(ref DeviceInfo.USBMeter.U3Info);
            // as OnUsbRecive does: readings packets leave the queue once handled
            hid.usb_rev_cb = (ref USBPac p) => { if (p.pac.command == (byte)CMD.CMD_TMEM_REQ_RD) hid.delete_usb_pact(ref p); };
            hid.openStateCheckThread();
            try
            {
                Wait(() => hid.bOpened);
                job(hid, meter);
            }
            finally
            {
                hid.closeStateCheckThread();
                list.Unplug(meter);
            }
        }

        [Fact]
        public void Link_streams_readings_and_unplug_drops_it() => WithMeter((hid, meter) =>
        {
            meter.V = 5.1f; meter.A = 1.5f;
            MeterData got = default;
            int n = 0;
            hid.usb_rev_cb = (ref USBPac p) =>
            {
                if (p.pac.command != (byte)CMD.CMD_TMEM_REQ_RD) return;
                MeterData d;
                fixed (byte* b = p.pac.buf) Mem.memcpy(&d, b, sizeof(MeterData));
                got = d; n++;
                hid.delete_usb_pact(ref p);
            };
            Wait(() => n >= 3);
            Assert.Equal(5.1f, got.vol);
            Assert.Equal(1.5f, got.cur);
            Assert.True(got.Wh > 0);
            // Unplugging marks the open stream Gone, so its next read throws IOException and the
            // link is expected to drop.
            list.Unplug(meter);
            Wait(() => !hid.bOpened);
        });

        [Fact]
        public void Eeprom_read_over_several_packets() => WithMeter((hid, meter) =>
        {
            for (int i = 0; i < 120; i++) meter.Eeprom[0x10 + i] = (byte)(i * 7);
            byte[] buf = new byte[120];
            fixed (byte* p = buf) Assert.True(hid.ap_eeprom_read_more_asyn(0x10, 120, p, 3000));
            Assert.Equal(meter.Eeprom.Skip(0x10).Take(120), buf);
            list.Unplug(meter);
            Wait(() => !hid.bOpened);
            // The same read must fail once the meter is gone.
            fixed (byte* p = buf) Assert.False(hid.ap_eeprom_read_more_asyn(0x10, 120, p, 3000));
        });

        [Fact]
        public void Direct_read_fails_when_a_reply_is_missing()
        {
            var meter = new StandInMeter(DeviceInfo.USBMeter.U3Info, "123456", 20);
            list.Plug(meter);
            var hid = new USBHID();
            hid.Init(DeviceInfo.USBMeter.U3Info.usb_vid, DeviceInfo.USBMeter.U3Info.usb_pid);
            try
            {
                Assert.True(hid.Open());                // no state thread: replies are read directly
                byte* para = stackalloc byte[6];
                *(uint*)para = 0x08000000;
                *(ushort*)(para + 4) = 40;              // the meter answers one packet of the three asked for
                byte[] buf = new byte[120];
                fixed (byte* p = buf) Assert.False(hid.runRM(11, p, 120, para, 6, 1));
            }
            finally
            {
                hid.Close();
                list.Unplug(meter);
            }
        }

        [Fact]
        public void Mark_disable_writes_the_mark() => WithMeter((hid, meter) =>
        {
            Assert.True(hid.apMarkDisable());
            Assert.Equal(0x12345678u, BitConverter.ToUInt32(meter.Flash, (int)(hid.markAddr - 0x08000000)));
            Assert.True(meter.Locked);
        });

        [Fact]
        public void Firmware_erase_install_verify_mark() => WithMeter((hid, meter) =>
        {
            string path = Path.GetTempFileName();
            try
            {
                byte[] file = new byte[sizeof(APPVerify) + 3000];
                // A fixed seed keeps the file the same on every run.
                new Random(1).NextBytes(file);
                File.WriteAllBytes(path, file);
                Assert.True(hid.apEraseAppArea());
                Assert.True(hid.apInstallApp(path));
                Assert.True(hid.apVerifyApp(path));
                Assert.True(hid.apMarkVerifyOK());
                // One bit flipped in the body after the APPVerify header must make verification
                // fail.
                file[sizeof(APPVerify) + 2500] ^= 1;
                File.WriteAllBytes(path, file);
                Assert.False(hid.apVerifyApp(path));
            }
            finally { File.Delete(path); }
        });

        [Fact]
        public void Lcd_lines_and_reset() => WithMeter((hid, meter) =>
        {
            // The pre-seeded line at y 40 must be removed by lcdClear, which is why exactly two
            // lines are expected afterwards.
            meter.Lcd[40] = "old";
            Assert.True(hid.lcdClear());
            Assert.True(hid.lcdShowLine("HELLO"));
            Assert.True(hid.lcdShowLine("WORLD"));
            Assert.Equal(2, meter.Lcd.Count);
            Assert.Equal("HELLO", meter.Lcd[0]);
            Assert.Equal("WORLD", meter.Lcd[8]);
            Assert.True(hid.mcuRst());
            Assert.Equal(1, meter.Resets);
        });

        [Fact]
        public void Core_copyright_joins_three_strings() => WithMeter((hid, meter) =>
        {
            string copyright = "";
            Assert.False(hid.apGetCoreCopyright(ref copyright));     // erased flash: no strings
            // These are three NUL-terminated UTF-8 strings placed at flash offset 0x1400, address
            // 0x08001400. The É takes two bytes, so the strings must be decoded as UTF-8 to come
            // back equal.
            byte[] text = Encoding.UTF8.GetBytes("ACMÉ\0Meter\0V1.2\0");
            Array.Copy(text, 0, meter.Flash, 0x1400, text.Length);
            Assert.True(hid.apGetCoreCopyright(ref copyright));
            Assert.Equal("ACMÉ Meter V1.2", copyright);
        });

        [Fact]
        public void Detection_reads_serial_and_firmware_version()
        {
            var meter = new StandInMeter(DeviceInfo.USBMeter.A2CInfo, "654321", 17);
            var dev = new USBHID();
            dev.Init(DeviceInfo.USBMeter.A2CInfo.usb_vid, DeviceInfo.USBMeter.A2CInfo.usb_pid);
            Assert.False(dev.isExist());
            list.Plug(meter);
            try
            {
                Assert.True(dev.isExist());
                char* sn = stackalloc char[64];
                // 64 chars take 128 bytes, the size passed here.
                Assert.True(dev.GetSerialNumString(sn, 128));
                Assert.Equal("654321", new string(sn));
                Assert.Equal(17, dev.getUSBVersion());
                Assert.Equal((DeviceInfo.USBMeter.A2CInfo.usb_vid, DeviceInfo.USBMeter.A2CInfo.usb_pid), (dev.getUSBVid(), dev.getUSBPid()));
            }
            finally { list.Unplug(meter); }
            Assert.False(dev.isExist());
        }

        [Fact]
        public void Old_firmware_is_refused_by_the_core_check_but_opened_by_USBHID() => WithMeter((hid, meter) =>
        {
            var core = new USBHidCore();
            core.Init(DeviceInfo.USBMeter.U3Info.usb_vid, DeviceInfo.USBMeter.U3Info.usb_pid);
            // The core check refuses release 5, while WithMeter has already waited for USBHID to
            // open the same meter.
            Assert.False(core.Open());
            Assert.True(hid.bOpened);
        }, release: 5);

        [Fact]
        public void Queue_gives_a_reply_once_and_only_if_it_came_after_timestart() => WithMeter((hid, meter) =>
        {
            USBPac pac;
            int start = Environment.TickCount;
            Transef.usb_encodeUsbPac(&pac, 22, (void*)null, 0, true);
            Assert.Equal(sizeof(USBPac), hid.SendPac(&pac, 1000));
            // The timestart lies a minute ahead, so the reply already queued is not returned. The
            // next read shows it was left in the queue.
            Assert.Equal(0, hid.ReadYesNoAsyn(&pac, 300, start + 60000));
            Assert.Equal(sizeof(USBPac), hid.ReadYesNoAsyn(&pac, 1000, start));
            Assert.Equal(2, pac.pac.command);
            // The reply was taken by the previous read, so none is left.
            Assert.Equal(0, hid.ReadYesNoAsyn(&pac, 300, start));
        });

        [Fact]
        public void Transef_refuses_a_changed_packet()
        {
            USBPac pac;
            byte[] para = { 1, 2, 3, 4, 5, 6 };
            Transef.usb_encodeUsbPac(&pac, 25, para, 6, true);
            Assert.True(Transef.usb_decodeUsbPac(&pac));
            // A single changed bit inside the encoded data must make decoding fail.
            pac.pac.buf[3] ^= 0x10;
            Assert.False(Transef.usb_decodeUsbPac(&pac));
        }
    }
}
