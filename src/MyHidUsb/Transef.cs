using System.Linq;

namespace MyHidUsb
{
	/// <summary>
	/// Packet framing: head (0xA5, or 0xA6 when a reply is wanted), command, length of the
	/// parameters, 52 parameter bytes, then sum, the low 8 bits of the sum of every byte before it.
	/// </summary>
	public static unsafe class Transef
	{
		public const byte HEAD = 0xA5;
		public const byte HEAD_ACK = 0xA6;
		//固件文件的字节映射（恒等映射）
		public static readonly byte[] appCode = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

		public static void usb_encodeUsbPac(USBPac* pac, byte command, void* para, byte size, bool bNeedAck)
		{
			Mem.memset(pac, 0, sizeof(USBPac));
			pac->head = bNeedAck ? HEAD_ACK : HEAD;
			pac->pac.command = command;
			pac->pac.length = size;
			if (para != null)
			{
				Mem.memcpy(pac->pac.buf, para, size);
			}
			pac->sum = usb_sum(pac);
		}
		public static void usb_encodeUsbPac(USBPac* pac, byte command, byte[] para, byte size, bool bNeedAck)
		{
			fixed (byte* p = para)
			{
				usb_encodeUsbPac(pac, command, p, size, bNeedAck);
			}
		}
		public static bool usb_decodeUsbPac(USBPac* pac)
		{
			return (pac->head == HEAD || pac->head == HEAD_ACK) && pac->pac.length <= 52 && pac->sum == usb_sum(pac);
		}
		public static bool usb_decodeUsbPac(ref USBPac pac)
		{
			fixed (USBPac* p = &pac)
			{
				return usb_decodeUsbPac(p);
			}
		}
		private static byte usb_sum(USBPac* pac)
		{
			byte sum = 0;
			byte* p = (byte*)pac;
			for (int i = 0; i < sizeof(USBPac) - 1; i++)
			{
				sum += p[i];
			}
			return sum;
		}
	}
}
