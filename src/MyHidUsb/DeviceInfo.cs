/*
 * Gives each supported meter model its USB IDs, flash layout and offline-record layout. The
 * lookups in this table use the VID/PID and the offline size, and all models share one VID and the
 * same addresses. Only the name, the PID and whether the model has offline records differ between
 * them. USBHidCore uses All to apply minVersion when opening a device. OfflineDat uses All to size
 * its record buffer for the largest maxsum.
 */
using System.Linq;
using MyHidUsb;

//各型号电表的USB信息和存储地址（全局命名空间：MeterUP与MyHidUsb都用它）
public class DeviceInfo
{
	public struct Offline
	{
		public bool bDevHas;
		public uint sumaddr;
		public uint sumaddrbk;
		public uint maxsum;
		public uint rec_cfg_addr;
		public uint startaddr;
	}
	public struct Info
	{
		public string name;
		public ushort usb_vid;
		public ushort usb_pid;
		public uint romBaseAddr;
		public uint appStartAddr;
		public uint dfuCoreAddr;
		public uint uqidAddr;
		public uint markAddr;
		public byte minVersion;
		public uint appAreaSize;
		public uint appPagesSum;
		public GUID guid;
		public uint[] pageSize;
		public Offline offline;
	}
	public static class USBMeter
	{
		public static Info U3Info = meter("U3", 0x0001, true);
		public static Info A2Info = meter("A2", 0x0002, true);
		public static Info A2LInfo = meter("A2L", 0x0003, true);
		public static Info A2CInfo = meter("A2C", 0x0004, true);
		public static Info C4Info = meter("C4", 0x0005, false);
		public static Info U3LInfo = meter("U3LP", 0x0006, true);
		/// <summary>
		/// All is initialised after the six fields above, so it holds their values.
		/// </summary>
		public static Info[] All = { U3Info, A2Info, A2LInfo, A2CInfo, C4Info, U3LInfo };

		//App区：0x08002800 起 246 个 1 KiB 页；离线记录：EEPROM 中两份记录数、记录配置、5字节一条的记录
		private static Info meter(string name, ushort pid, bool offline)
		{
			// The app area is 246 pages of 1024 bytes = 251904 bytes (0x3D800). Starting at
			// 0x08002800, it ends at 0x08040000.
			return new Info
			{
				name = name,
				usb_vid = 0x1209,
				usb_pid = pid,
				romBaseAddr = 0x08000000,
				appStartAddr = 0x08002800,
				dfuCoreAddr = 0x08001400,
				uqidAddr = 0x08001000,
				markAddr = 0x08002000,
				minVersion = 10,
				appAreaSize = 246 * 1024,
				appPagesSum = 246,
				pageSize = Enumerable.Repeat(1024u, 246).ToArray(),
				offline = new Offline { bDevHas = offline, sumaddr = 0x0000, sumaddrbk = 0x0004, rec_cfg_addr = 0x0008, startaddr = 0x0010, maxsum = 352 },
			};
		}
	}
}
