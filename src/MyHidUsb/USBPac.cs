/*
 * Defines the fixed-layout structs that are copied byte for byte to and from the meter. The
 * command packet is 54 bytes and the framed packet is 56 bytes. The struct's last byte is the
 * checksum over the 55 bytes before it. The file also holds the command code, the measurement and
 * firmware header layouts, and thin memcpy, memset and memcmp helpers over raw pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace MyHidUsb
{
	//一个USB HID包的内容：命令、参数长度、参数
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct USBSPac
	{
		public byte command;
		public byte length;
		public fixed byte buf[52];
	}

	//一个完整的USB HID包，帧格式见 Transef
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct USBPac
	{
		public byte head;
		public USBSPac pac;
		public byte sum;
	}

	//接收队列中的包和它的到达时间（TickCount）
	public unsafe struct USBPacTime
	{
		public USBPac* pac;
		/// <summary>
		/// The arrival time comes from Environment.TickCount, so it is compared with the timestart
		/// that pop_usb_pac receives.
		/// </summary>
		public int time;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct GUID
	{
		public fixed byte data[16];
	}

	//固件文件头，安装和校验时跳过
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct APPVerify
	{
		public GUID guid;
		public uint version;
		public uint size;
	}

	//测量数据包（CMD_TMEM_REQ_RD）的内容
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MeterData
	{
		public float vol;
		public float cur;
		public float TempOut;
		public float dp;
		public float dm;
		public float Ah;
		public float Wh;
		public byte RecGrp;
		/// <summary>
		/// Pack = 1 puts RunTime directly after the 1-byte RecGrp with no padding, making the
		/// struct 7 × 4 + 1 + 4 + 4 = 37 bytes.
		/// </summary>
		public uint RunTime;
		public uint RecTime;
	}

	public enum CMD : byte
	{
		CMD_TMEM_REQ_RD = 16,
	}

	public static unsafe class Mem
	{
		public static void memcpy(void* dst, void* src, int size)
		{
			// The arguments are in C order, destination first, and are passed to Buffer.MemoryCopy
			// in its source-first order.
			Buffer.MemoryCopy(src, dst, size, size);
		}
		public static void memset(void* dst, byte value, int size)
		{
			new Span<byte>(dst, size).Fill(value);
		}
		public static int memcmp(void* a, void* b, int size)
		{
			// Returns a negative value, zero or a positive value, as C memcmp does, from comparing
			// the bytes in order.
			return new ReadOnlySpan<byte>(a, size).SequenceCompareTo(new ReadOnlySpan<byte>(b, size));
		}
	}
}
