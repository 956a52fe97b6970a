/*
 * Opens one meter, found by VID and PID, as a HidSharp stream and moves raw packets through HID
 * reports. Init sets the IDs and Open takes the first matching device. Write and Read copy the
 * packet after the report-id byte. Both wait in slices of at most 100 ms, so StopWrite and
 * StopRead take effect while a call is blocked.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using HidSharp;

namespace MyHidUsb
{
	/// <summary>
	/// HID link to one meter over HidSharp: one packet of sizeof(USBPac) bytes per HID report,
	/// after the report-id byte.
	/// </summary>
	public unsafe class USBHidCore
	{
		//设备列表，为null时用HidSharp的本机列表
		public static DeviceList Devices = null;
		private ushort vid, pid;
		private bool bVersionCheck = true;
		private HidDevice dev;
		private HidStream stream;
		private volatile bool bStopRead, bStopWrite;

		//不再拒绝打开固件版本低于minVersion的设备
		public void DisableVersionCheck()
		{
			bVersionCheck = false;
		}
		public void Init(UInt16 vid, UInt16 pid)
		{
			this.vid = vid;
			this.pid = pid;
		}
		public UInt16 getUSbVid()
		{
			return vid;
		}
		public UInt16 getUSbPid()
		{
			return pid;
		}
		//固件版本：HID的release number
		public UInt16 getUSbVersion()
		{
			HidDevice d = find();
			return d == null ? (UInt16)0 : (UInt16)d.ReleaseNumberBcd;
		}
		private HidDevice find()
		{
			// If several devices share the VID and PID, the first one listed is used.
			return (Devices ?? DeviceList.Local).GetHidDevices(vid, pid).FirstOrDefault();
		}
		public bool isExist()
		{
			return find() != null;
		}
		public bool Open()
		{
			HidDevice d = find();
			if (d == null)
			{
				return false;
			}
			// The version check applies only to VID/PID pairs listed in DeviceInfo. Devices that
			// are not listed open whatever their release number.
			if (bVersionCheck && DeviceInfo.USBMeter.All.Any(i => i.usb_vid == vid && i.usb_pid == pid && d.ReleaseNumberBcd < i.minVersion))
			{
				return false;
			}
			try
			{
				stream = d.Open();
			}
			catch (Exception)
			{
				return false;
			}
			dev = d;
			bStopRead = false;
			bStopWrite = false;
			return true;
		}
		public bool Close()
		{
			if (stream != null)
			{
				stream.Close();
			}
			stream = null;
			return true;
		}
		public bool GetSerialNumberString(void* Buffer, uint BufferLength)
		{
			HidDevice d = find();
			try
			{
				string sn = d.GetSerialNumber();
				char* p = (char*)Buffer;
				// One char is kept back for the terminator. For example, BufferLength = 128 allows
				// at most 63 chars followed by a null.
				int n = Math.Min(sn.Length, (int)BufferLength / 2 - 1);
				for (int i = 0; i < n; i++)
				{
					p[i] = sn[i];
				}
				p[n] = '\0';
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		//timeout为0：一直等到写完或StopWrite
		public bool Write(void* buf, uint size, uint* done, int timeout)
		{
			return transfer(buf, size, done, timeout, true);
		}
		//timeout为0：一直等到读到一包或StopRead
		public bool Read(void* buf, uint size, uint* done, int timeout)
		{
			return transfer(buf, size, done, timeout, false);
		}
		public void StopWrite()
		{
			bStopWrite = true;
		}
		public void StopRead()
		{
			bStopRead = true;
		}
		private bool transfer(void* buf, uint size, uint* done, int timeout, bool write)
		{
			*done = 0;
			// The stream and device are copied to locals, so a Close during the call does not
			// change them partway through.
			HidStream s = stream;
			HidDevice d = dev;
			if (s == null)
			{
				return false;
			}
			// The report is at least size + 1 bytes long. Byte 0 is the report ID and stays 0.
			byte[] report = new byte[Math.Max((int)size + 1, write ? d.GetMaxOutputReportLength() : d.GetMaxInputReportLength())];
			if (write)
			{
				Marshal.Copy((IntPtr)buf, report, 1, (int)size);
			}
			int start = Environment.TickCount;
			//分段等待，每段最多100ms，以便看到Stop标记
			while (!(write ? bStopWrite : bStopRead))
			{
				try
				{
					if (write)
					{
						// For example, with timeout = 250, each write waits at most 100 ms, and
						// the loop gives up once 250 ms or more have passed since the start.
						s.WriteTimeout = (timeout == 0) ? 100 : Math.Min(100, timeout);
						s.Write(report, 0, report.Length);
						*done = size;
					}
					else
					{
						s.ReadTimeout = (timeout == 0) ? 100 : Math.Min(100, timeout);
						// One byte is subtracted for the report ID, and the result is capped at
						// size, so the caller's buffer is never overrun.
						int n = Math.Min(s.Read(report, 0, report.Length) - 1, (int)size);
						Marshal.Copy(report, 1, (IntPtr)buf, n);
						*done = (uint)n;
					}
					return true;
				}
				catch (TimeoutException)
				{
					if (timeout != 0 && Environment.TickCount - start >= timeout)
					{
						break;
					}
				}
				catch (Exception)
				{
					// Any error other than a timeout ends the call with false and no retry.
					break;
				}
			}
			return false;
		}
	}
}
