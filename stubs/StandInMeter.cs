// Stand-in meter: a plain replacement for a USB power meter, used by the tests in place of the
// device. It is a HidSharp device list holding meters that a test plugs and unplugs; an open
// meter streams readings packets and answers commands the way USBHID expects. It builds and
// checks packet frames with its own code, from the framing documented in Transef.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using HidSharp;
using MyHidUsb;

namespace StandIn
{
	public class StandInDeviceList : DeviceList
	{
		private readonly List<StandInMeter> plugged = new List<StandInMeter>();

		public void Plug(StandInMeter meter)
		{
			lock (plugged) plugged.Add(meter);
		}
		public void Unplug(StandInMeter meter)
		{
			lock (plugged) plugged.Remove(meter);
			meter.Unplugged();
		}
		public override IEnumerable<Device> GetAllDevices()
		{
			lock (plugged) return plugged.ToArray();
		}
		public override bool AreDriversBeingInstalled => false;
	}

	public class StandInMeter : HidDevice
	{
		public const int REPORT = 57;        // report id + 56-byte packet
		private readonly DeviceInfo.Info info;
		private readonly string serial;
		private readonly int release;
		private readonly List<StandInStream> streams = new List<StandInStream>();
		public byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x100000).ToArray();   // from 0x08000000
		public byte[] Eeprom = new byte[0x10000];
		public Dictionary<int, string> Lcd = new Dictionary<int, string>();       // text by y
		public bool Locked = true;
		public int Resets;
		public float V, A, T;
		internal float Ah, Wh;
		internal uint RunMs;

		public StandInMeter(DeviceInfo.Info info, string serial, int release)
		{
			this.info = info;
			this.serial = serial;
			this.release = release;
		}
		public override int VendorID => info.usb_vid;
		public override int ProductID => info.usb_pid;
		public override int ReleaseNumberBcd => release;
		public override string DevicePath => "standin:" + info.name;
		public override string GetFileSystemName() => DevicePath;
		public override string GetFriendlyName() => info.name;
		public override string GetSerialNumber(GetStringFlags flags) => serial;
		public override int GetMaxInputReportLength() => REPORT;
		public override int GetMaxOutputReportLength() => REPORT;
		public override int GetMaxFeatureReportLength() => 0;
		protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
		{
			var s = new StandInStream(this);
			lock (streams) streams.Add(s);
			return s;
		}
		internal void Unplugged()
		{
			lock (streams) foreach (var s in streams) s.Gone = true;
		}

		// A frame: head, command, length, 52 bytes, 8-bit sum of the 55 bytes before it.
		internal static byte[] Frame(byte command, byte[] data)
		{
			byte[] r = new byte[REPORT];
			r[1] = 0xA5;
			r[2] = command;
			r[3] = (byte)data.Length;
			Array.Copy(data, 0, r, 4, data.Length);
			r[REPORT - 1] = (byte)r.Skip(1).Take(REPORT - 2).Sum(b => (int)b);
			return r;
		}
		internal byte[] Readings(uint ms)
		{
			Ah += A * ms / 3600000f;
			Wh += V * A * ms / 3600000f;
			RunMs += ms;
			var d = new MeterData { vol = V, cur = A, TempOut = T, Ah = Ah, Wh = Wh, RunTime = RunMs / 1000 };
			byte[] b = new byte[Marshal.SizeOf<MeterData>()];
			MemoryMarshal.Write(b, in d);
			return Frame((byte)CMD.CMD_TMEM_REQ_RD, b);
		}

		// Answers one command frame (p[0] = head), or returns no frames.
		internal IEnumerable<byte[]> Answer(byte[] p)
		{
			if ((p[0] != 0xA5 && p[0] != 0xA6) || p[2] > 52 || (byte)p.Take(55).Sum(b => (int)b) != p[55])
			{
				yield break;
			}
			byte cmd = p[1];
			int addr = BitConverter.ToInt32(p, 3);
			int flash = addr - 0x08000000;
			byte[] yes = Frame(2, new byte[0]), no = Frame(1, new byte[0]);
			switch (cmd)
			{
				case 3: yield return no; break;                            // in the app, not in DFU
				case 4: Locked = true; yield return yes; break;
				case 5: Locked = false; yield return yes; break;
				case 6: case 7: yield return Locked ? no : yes; break;
				case 8:
					if (!Locked) Array.Fill(Flash, (byte)0xFF, flash, (int)info.pageSize[0]);
					break;
				case 9:
					if (!Locked) Array.Copy(p, 8, Flash, flash, p[7]);
					break;
				case 10: yield return Frame(10, Flash.Skip(flash).Take(p[7]).ToArray()); break;
				case 11:
					int size = BitConverter.ToUInt16(p, 7);
					for (int i = 0; i < size; i += 40)
						yield return Frame(11, Flash.Skip(flash + i).Take(40).ToArray());
					break;
				case 21:
					int y = BitConverter.ToUInt16(p, 5);
					Lcd[y] = Encoding.ASCII.GetString(p, 8, p[7]);
					yield return yes;
					break;
				case 22: Lcd.Clear(); yield return yes; break;
				case 23: Resets++; yield return yes; break;
				case 25: yield return Frame(25, Eeprom.Skip(addr).Take(BitConverter.ToUInt16(p, 7)).ToArray()); break;
			}
		}
	}

	public class StandInStream : HidStream
	{
		private readonly StandInMeter meter;
		private readonly BlockingCollection<byte[]> input = new BlockingCollection<byte[]>();
		private readonly Timer timer;
		internal volatile bool Gone;

		public StandInStream(StandInMeter meter) : base(meter)
		{
			this.meter = meter;
			// a readings packet about every 20 ms
			timer = new Timer(_ => input.Add(meter.Readings(20)), null, 20, 20);
			ReadTimeout = Timeout.Infinite;
			WriteTimeout = Timeout.Infinite;
		}
		public override int ReadTimeout { get; set; }
		public override int WriteTimeout { get; set; }
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (Gone) throw new IOException("unplugged");
			if (!input.TryTake(out byte[] r, ReadTimeout)) throw new TimeoutException();
			Array.Copy(r, 0, buffer, offset, Math.Min(count, r.Length));
			return Math.Min(count, r.Length);
		}
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (Gone) throw new IOException("unplugged");
			lock (meter)
			{
				foreach (byte[] r in meter.Answer(buffer.Skip(offset + 1).Take(StandInMeter.REPORT - 1).ToArray()))
					input.Add(r);
			}
		}
		/// <summary>
		/// Feature reports are refused here, and GetMaxFeatureReportLength gives 0, whereas
		/// HidSharp passes feature reports to the device.
		/// </summary>
		public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		protected override void Dispose(bool disposing)
		{
			timer.Dispose();
			Gone = true;
			base.Dispose(disposing);
		}
	}
}
