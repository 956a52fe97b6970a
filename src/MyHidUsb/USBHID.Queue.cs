/*
 * Removes packets from the receive queue under a mutex. It takes the first matching packet in
 * queue order, copies it out, frees its native memory and shifts the later entries forward. A
 * packet whose time is earlier than timestart is left in the queue.
 */
using System;
using System.Runtime.InteropServices;

namespace MyHidUsb
{
	public unsafe partial class USBHID
	{
		//从接收队列中取出最早的、指定命令且不早于timestart到达的包
		private bool pop_usb_pac(USBPac* pac, byte command, int timestart)
		{
			bool bFind = false;
			mutex.WaitOne();
			for (int i = 0; i < buf_num; i++)
			{
				if (usb_read_buf[i].pac->pac.command == command && usb_read_buf[i].time >= timestart)
				{
					*pac = *usb_read_buf[i].pac;
					Marshal.FreeHGlobal((IntPtr)usb_read_buf[i].pac);
					// Shifting the later entries keeps the queue in arrival order.
					for (int j = i; j < (buf_num - 1); j++)
					{
						usb_read_buf[j] = usb_read_buf[j + 1];
					}
					buf_num--;
					// The freed last slot is set to null so it no longer points at a packet that
					// has been moved.
					usb_read_buf[buf_num].pac = null;
					bFind = true;
					break;
				}
			}
			mutex.ReleaseMutex();
			return bFind;
		}
		private bool pop_usb_pac(ref USBPac pac, byte command, int timestart)
		{
			fixed (USBPac* p = &pac)
			{
				return pop_usb_pac(p, command, timestart);
			}
		}
		public UInt16 getUSBVersion()
		{
			return usb.getUSbVersion();
		}
	}
}
