/*
 * Drives a USB HID device that talks in fixed-size USBPac packets, and builds command-level
 * operations on top of that exchange: reading, writing and erasing a chip's memory, marking and
 * checking the app area, LCD text and eeprom reads. Each command encodes one request packet and
 * sends it. run, runR and runRM then either read the reply straight from the device or, once
 * openStateCheckThread has turned on auto-read mode, poll for it through ReadAsyn. In auto-read
 * mode a state thread watches for the device and opens it when present. A read thread then decodes
 * incoming packets into a mutex-guarded buffer and passes each one to usb_rev_cb. Large transfers
 * are split into chunks, and the app-area operations report percent progress through m_Context and
 * spCbk, using the addresses and page table that loadDeviceInfo copies in.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

using System.Runtime.InteropServices;

using System.Threading;
using System.Windows;
namespace MyHidUsb
{
	public unsafe partial class USBHID
	{
		/// <summary>
		/// Signature of usb_rev_cb; the read thread calls it with each decoded packet right after
		/// buffering it.
		/// </summary>
		public delegate void OnUsbRev(ref USBPac pac);
		/// <summary>
		/// Every open, close, presence check, read and write in this class goes through this
		/// object.
		/// </summary>
		private USBHidCore usb = new USBHidCore();
		public string copyright;
		public string devName;
		public GUID guid;
		/// <summary>
		/// The constructor gives defaults for three of the addresses, and loadDeviceInfo overwrites
		/// all of these device parameters.
		/// </summary>
		public ushort usb_vid;
		public ushort usb_pid;
		public uint romBaseAddr;
		public uint appStartAddr;
		public uint dfuCoreAddr;
		public uint markAddr;
		public uint uqidAddr;
		public uint appAreaSize;
		public uint appPagesSum;
		public byte minVersion;

		/// <summary>
		/// Progress is posted only when m_Context is non-null; spCbk receives an int from 0 to 100.
		/// </summary>
		public SendOrPostCallback spCbk = null;
		public SynchronizationContext m_Context = null;

		/// <summary>
		/// Only the first appPagesSum entries are used, as the size in bytes of each successive
		/// page of the app area starting at appStartAddr.
		/// </summary>
		public uint[] pageSize = new uint[20480];

		/// <summary>
		/// Kept up to date by the state-check thread; usbReadProcess reads only while it is true.
		/// </summary>
		public bool bOpened; //= false;
		/// <summary>
		/// Row counter for lcdShowLine, reset to 0 by lcdClear and lcdResetLine.
		/// </summary>
		private ushort line;
		/// <summary>
		/// The first buf_num slots hold unmanaged copies of received packets in arrival order, each
		/// stamped with TickCount at push time; all later slots are null.
		/// </summary>
		private USBPacTime[] usb_read_buf = new USBPacTime[2048];
		/// <summary>
		/// Guards usb_read_buf and buf_num, which the read thread and callers of the buffer methods
		/// touch concurrently.
		/// </summary>
		private Mutex mutex = new Mutex();//互斥对象
		/// <summary>
		/// Both semaphores start unsignalled with a maximum of 1; each worker thread releases its
		/// semaphore on exit, and the matching close method blocks on it.
		/// </summary>
		Semaphore usb_sem_check = new Semaphore(0, 1);
		Semaphore usb_sem_rev = new Semaphore(0, 1);
		private int buf_num;
		public USBHID()
		{
			usb.DisableVersionCheck();

			
			dfuCoreAddr = 0x08001400;
			appStartAddr = 0x08002800;
			romBaseAddr = 0x08000000;
			appAreaSize = 0;
			bOpened = false;

			needStopUsbReadThread = false;

			needStopUsbStateThread = false;
			buf_num = 0;
			mutex.WaitOne();
			for (int i = 0; i < 2048; i++)
			{
				usb_read_buf[i].pac = null;
			}
			mutex.ReleaseMutex();

		}
		/// <summary>
		/// Frees every unmanaged copy and empties the buffer; the thread open and close paths call
		/// it so that packets from an earlier session are not returned later.
		/// </summary>
		public void clear_usb_buf()
		{
			mutex.WaitOne();
			buf_num = 0;
			int i = 0;
			for (i = 0; i < 2048; i++)
			{
				if (usb_read_buf[i].pac != null)
				{
					Marshal.FreeHGlobal((IntPtr)usb_read_buf[i].pac);
				}
				usb_read_buf[i].pac = null;
			}
			mutex.ReleaseMutex();

		}
		/// <summary>
		/// Stores a heap copy of pac and does not keep the caller's struct; once 2048 packets are
		/// held, further packets are not stored.
		/// </summary>
		private void push_usb_pac(ref USBPac pac)
		{
			
			mutex.WaitOne();
			if (buf_num < 2048)
			{
				USBPac* pp = (USBPac*)Marshal.AllocHGlobal(sizeof(USBPac));
				if (pp != null)
				{
					*pp = pac;
					usb_read_buf[buf_num].pac = pp;
					usb_read_buf[buf_num].time = System.Environment.TickCount;
					buf_num++;
				}
			}
			mutex.ReleaseMutex();

		}
		/// <summary>
		/// Removes the first buffered packet whose bytes all equal pac and shifts later entries
		/// down to keep arrival order. For example, with buf_num 3 and a match at index 1, entry 2
		/// moves to 1, buf_num becomes 2 and slot 2 is nulled. With no match the buffer is
		/// unchanged.
		/// </summary>
		public void delete_usb_pact(ref USBPac pac)
		{
			int i;
			int num = 0;
			bool bFind = false;
			mutex.WaitOne();
			// The temporary unmanaged copy gives memcmp a pointer to compare against and is freed
			// before returning.
			USBPac* p = (USBPac*)Marshal.AllocHGlobal(sizeof(USBPac));
			*p = pac;
			for (i = 0; i < buf_num; i++)
			{
				if (Mem.memcmp(usb_read_buf[i].pac, p, sizeof(USBPac)) == 0)
				{
					bFind = true;
					num = i;
					break;
				}
			}
			if (bFind)
			{
				Marshal.FreeHGlobal((IntPtr)usb_read_buf[num].pac);
				for (i = num; i < (buf_num - 1); i++)
				{
					usb_read_buf[i] = usb_read_buf[i + 1];
				}
				buf_num--;
				usb_read_buf[buf_num].pac = null;
			}
			Marshal.FreeHGlobal((IntPtr)p);
			mutex.ReleaseMutex();

		}
		//检测USB状态的线程
		private Thread usbStateThread;
		private ThreadStart usbStateRef;
		/// <summary>
		/// Auto-read mode is set here, so every later run, runR and runRM takes its reply from the
		/// buffer instead of calling ReadPac.
		/// </summary>
		public void openStateCheckThread()
		{
			clear_usb_buf();
			//进入自动处理，就不需要读了
			needStopUsbStateThread = false;
			usbStateRef = new ThreadStart(usbStateCheckProcess);
			usbStateThread = new Thread(usbStateRef);//初始化
			usbStateThread.Name = "usb state check thread";
			usbStateThread.Start();//启动线程
			beInAutoReadMode = true;

		}
		/// <summary>
		/// Sets the stop flag and then blocks until the thread releases usb_sem_check, which it
		/// does only after closing the device. Auto-read mode is turned off only if the thread was
		/// still alive.
		/// </summary>
		public void closeStateCheckThread()
		{
			if (usbStateThread != null && usbStateThread.IsAlive)
			{
				needStopUsbStateThread = true;
				usb_sem_check.WaitOne();
				needStopUsbStateThread = false;
				beInAutoReadMode = false;
			}
		}

		//USB读线程
		private Thread usbReadThread;
		private ThreadStart usbReadRef;
		/// <summary>
		/// Empties the buffer before the thread starts, so only packets from the newly opened
		/// device are seen.
		/// </summary>
		private void openRevThread()
		{
			clear_usb_buf();
			//将线程停止标记清除
			needStopUsbReadThread = false;
			usbReadRef = new ThreadStart(usbReadProcess);
			usbReadThread = new Thread(usbReadRef);//初始化
			usbReadThread.Name = "usb read thread";
			usbReadThread.Start();//启动线程
		}

		//USB读线程
		private void closeRevThread()
		{
			// The order matters. The stop flag is set first, then writes and reads are stopped so
			// that a ReadPac blocked with no timeout can return. Only after the thread signals
			// usb_sem_rev is the buffer freed, so nothing is pushed into memory that is being
			// released.
			if (usbReadThread != null)
			{
				needStopUsbReadThread = true;
				usb.StopWrite();
				System.Threading.Thread.Sleep(100);
				usb.StopRead();
				usb_sem_rev.WaitOne();
				clear_usb_buf();
				//将线程停止标记清除
				needStopUsbReadThread = false;
			}
		}
		public OnUsbRev usb_rev_cb;
		private volatile bool needStopUsbReadThread;
		private volatile bool needStopUsbStateThread;
		private volatile bool beInAutoReadMode;
		/// <summary>
		/// ReadPac is called with timeout 0 and so blocks until a packet arrives. A packet is
		/// buffered and handed to usb_rev_cb only if it is full size, decodes, and has a command
		/// below 28; ReadAsyn accepts only that same range.
		/// </summary>
		private void usbReadProcess()
		{
			USBPac pac = new USBPac();
			while (true)
			{

				if (bOpened)
				{
					if (ReadPac(ref pac) == sizeof(USBPac))
					{
						if (Transef.usb_decodeUsbPac(ref pac))
						{
							if (pac.pac.command < 28)
							{
								push_usb_pac(ref pac);
								if (usb_rev_cb != null)
								{
									//进行回调
									usb_rev_cb(ref pac);
								}
							}
						}
					}
				}
				if (needStopUsbReadThread)
				{
					break;
				}
			}
			// The flag is cleared before the semaphore is released, so the closer sees a reset
			// flag when it wakes.
			needStopUsbReadThread = false;
			usb_sem_rev.Release();

		}
		/// <summary>
		/// Polls presence about every 50 ms. When the device appears it is opened and the read
		/// thread is started; when it disappears, bOpened is cleared before the read thread is
		/// stopped and the device closed. On exit it does the same close if still open, then
		/// signals usb_sem_check.
		/// </summary>
		private void usbStateCheckProcess()
		{
			//检查USB状态
			while (true)
			{
				if (isExist())
				{
					if (bOpened == false)
					{
						bOpened = Open();
						//检查下Device信息
						if(bOpened)
						{
							openRevThread();
						}
					}
				}
				else
				{
					if (bOpened)
					{
						bOpened = false;
						closeRevThread();
						Close();
					}
				}
				System.Threading.Thread.Sleep(50);
				if (needStopUsbStateThread)
				{
					break;
				}
			}
			if (bOpened)
			{
				closeRevThread();
				Close();
			}
			bOpened = false;
			needStopUsbStateThread = false;
			usb_sem_check.Release();
		}
		/// <summary>
		/// appPagesSum must be no larger than both infor.pageSize and the 20480-entry pageSize
		/// array, because that many entries are copied.
		/// </summary>
		public void loadDeviceInfo(ref DeviceInfo.Info infor)
		{
			devName = infor.name;
			usb_vid = infor.usb_vid;
			usb_pid = infor.usb_pid;
			romBaseAddr = infor.romBaseAddr;
			appStartAddr = infor.appStartAddr;
			dfuCoreAddr = infor.dfuCoreAddr;
			uqidAddr = infor.uqidAddr;
			markAddr = infor.markAddr;
			minVersion = infor.minVersion;
			appAreaSize = infor.appAreaSize;
			appPagesSum = infor.appPagesSum;
			guid = infor.guid;
			for (uint i = 0; i < appPagesSum; i++)
			{
				pageSize[ i ] = infor.pageSize[ i ];
			}

		}
		/**
	 * @brief	生成随机数据。
	 * @param	pdata	存储随机数据的地址。
	 * @param	size	随机数据的字节数。
	 * @return	无
	 * @see
	 * @note
	 */
		private void CreateRandomData(void* pdata, UInt32 size)
		{
			// Each byte is rad.Next(0, 0xffff) % 256. Because the seed is TickCount, two calls
			// within the same tick fill identical data.
			byte* p = (byte*)pdata;
			UInt32 i;
			Random rad = new Random(System.Environment.TickCount);
			for (i = 0; i < size; i++)
			{
				*(p + i) = (byte)(rad.Next(0, 0xffff) % 256);
			}
		}
		public void Init(UInt16 vid, UInt16 pid)
		{
			usb.Init(vid, pid);
		}
		public UInt16 getUSBVid()
		{
			return usb.getUSbVid();
		}
		public UInt16 getUSBPid()
		{
			return usb.getUSbPid();
		}
		//判断硬件是不是存在
		public bool isExist()
		{
			return usb.isExist();
		}
		//打开设备连接
		public bool Open()
		{
			return usb.Open();
		}
		//关闭设备连接
		public bool Close()
		{
			return usb.Close();
		}
		public bool GetSerialNumString(void* Buffer, uint BufferLength)
		{
			return usb.GetSerialNumberString(Buffer, BufferLength);
		}

		//发送一个包的数据
		//返回数据：-3超时 -1错误 或发送的字节数
		public int SendPac(USBPac* pac, int timeout = 0)
		{
			// The whole packet size is requested; every caller here treats a result equal to
			// sizeof(USBPac) as success.
			int size = 0;
			usb.Write(pac, (uint)sizeof(USBPac), (UInt32*)&size, timeout);
			return size;
		}
		//读取一个包的数据
		//返回数据为0表示读取失败
		//timeout 为0：一直阻塞直到读取到一个数据
		//timeout 不为0： 读取 timeout个毫秒
		//读取到数据后30毫秒内必须处理数据
		//读取后马上立刻写确保数据通信速度为20毫秒一包
		//不适合接着写，只有读数据干
		public int ReadPac(USBPac* pac, int timeout = 0)
		{
			int size = 0;
			usb.Read(pac, (uint)sizeof(USBPac), (UInt32*)&size, timeout);
			return size;
		}
		//读取一个包的数据
		//返回数据为0表示读取失败
		//timeout 为0：一直阻塞直到读取到一个数据
		//timeout 不为0： 读取 timeout个毫秒
		//读取到数据后30毫秒内必须处理数据
		//读取后马上立刻写确保数据通信速度为20毫秒一包
		//不适合接着写，只有读数据干
		public int ReadPac(ref USBPac pac, int timeout = 0)
		{
			// usb.Read fills a stack local, whose address can be taken, and the local is then
			// copied into the ref parameter.
			int size = 0;
			USBPac p;
			usb.Read(&p, (uint)sizeof(USBPac), (UInt32*)&size, timeout);
			pac = p;
			return size;
		}
		/// <summary>
		/// Commands 28 and above return 0 at once, since the read thread never buffers them. A
		/// timeout of 0 becomes 1000 ms, and pop_usb_pac is polled every 10 ms until it succeeds or
		/// the time runs out, so about 100 attempts with the default.
		/// </summary>
		public int ReadAsyn(USBPac* pac, byte command, int timeout = 0, int timestart = 0)
		{
			if (command < 28)
			{
				if (timeout == 0)
				{
					timeout = 1000;
				}
				int num = System.Environment.TickCount;
				while (true)
				{
					if (pop_usb_pac(pac, command, timestart))
					{
						return sizeof(USBPac);
					}
					if (System.Environment.TickCount >= num + timeout)
					{
						break;
					}
					Thread.Sleep(10);
				}
			}
			return 0;
		}
		/// <summary>
		/// Looks for command 2 before command 1 on each poll and returns whichever is found first;
		/// run then treats only command 2 as success.
		/// </summary>
		public int ReadYesNoAsyn(USBPac* pac, int timeout = 0, int timestart = 0)
		{
			if (timeout == 0)
			{
				timeout = 1000;
			}
			int num = System.Environment.TickCount;
			while (true)
			{
				if (pop_usb_pac(pac, (byte)2, timestart))
				{
					return sizeof(USBPac);
				}
				if(pop_usb_pac(pac, (byte)1, timestart))
				{
					return sizeof(USBPac);
				}
				if (System.Environment.TickCount >= num + timeout)
				{
					break;
				}
				Thread.Sleep(10);
			}
			return 0;
		}
		public int ReadAsyn(ref USBPac pac, byte command, int timeout = 0, int timestart = 0)
		{
			if (command < 28)
			{
				if (timeout == 0)
				{
					timeout = 1000;
				}
				int num = System.Environment.TickCount;
				while (true)
				{
					if (pop_usb_pac(ref pac, command, timestart))
					{
						return sizeof(USBPac);
					}
					if (System.Environment.TickCount >= num + timeout)
					{
						break;
					}
					Thread.Sleep(10);
				}
			}
			return 0;
		}

		//执行需要返回多个数据的命令
		//返回数据是否正常
		public bool runRM(byte command, void* prev, uint readSize, void* sendPara, byte sendParaSize = 0, int timeout = 1000, bool bNeedACK = true)
		{
			// Sends one request and assembles readSize bytes from successive replies that each
			// carry up to 40 bytes. For example, readSize 100 takes three replies of 40, 40 and 20
			// bytes into prev at offsets 0, 40 and 80. Without bNeedACK, a successful send alone
			// returns true.
			USBPac pac;
			bool ret = true;
			uint hadRead = 0;
			uint readOnce;
			byte* pp = (byte*)prev;
			// Taken before the request is sent and passed to every ReadAsyn call in this exchange.
			int timestart = System.Environment.TickCount;
			Transef.usb_encodeUsbPac(&pac, command, sendPara, sendParaSize, bNeedACK);

			if (SendPac(&pac, 1000) == sizeof(USBPac))
			{
				if (bNeedACK)
				{
					hadRead = 0;
					while (hadRead < readSize)
					{
						readOnce = 40;
						if (readOnce + hadRead > readSize)
						{
							readOnce = readSize - hadRead;
						}
						Mem.memset(&pac, 0, sizeof(USBPac));
						// In direct mode, each reply must be full size, decode, and echo the
						// request's command; otherwise the whole read returns false.
						if (beInAutoReadMode == false)
						{
							int num = ReadPac(&pac, timeout);
							if (num != sizeof(USBPac))
							{
								// A read that fails or is short ends the whole read with false.
								ret = false;
								break;
							}
							//解析这个包
							if (Transef.usb_decodeUsbPac(&pac))
							{
								if (pac.pac.command == command)
								{
									Mem.memcpy(pp + hadRead, pac.pac.buf, (int)readOnce);
								}
								else
								{
									ret = false;
									break;
								}
							}
							else
							{
								ret = false;
								break;
							}
						}
						else
						{
							// In auto-read mode, ReadAsyn asks pop_usb_pac for this command, so no
							// separate command check is made here.
							if (ReadAsyn(&pac, command, timeout, timestart) == sizeof(USBPac))
							{
								{
									Mem.memcpy(pp + hadRead, pac.pac.buf, (int)readOnce);
								}
							}
							else
							{
								ret = false;
								break;
							}
						}
						hadRead += readOnce;
					}
				}
			}
			else
			{
				ret = false;//发送失败
			}
			return ret;
		}
		/// <summary>
		/// Same exchange as runRM but with a single reply whose first readSize bytes are copied.
		/// With the default timeout of 0, the direct path blocks until a packet arrives, while the
		/// auto-read path waits 1000 ms.
		/// </summary>
		public bool runR(byte command, void* prev, byte readSize, void* sendPara, byte sendParaSize = 0, int timeout = 0, bool bNeedAck = true)
		{
			USBPac pac;
			bool ret = false;
			
			int timestart = System.Environment.TickCount;
			Transef.usb_encodeUsbPac(&pac, command, sendPara, sendParaSize, bNeedAck);
			if (SendPac(&pac, 1000) == sizeof(USBPac))
			{
				if (bNeedAck)
				{
					Mem.memset(&pac, 0, sizeof(USBPac));
					if (beInAutoReadMode == false)
					{

						int num = ReadPac(&pac, timeout);
						if ((num == sizeof(USBPac)) && Transef.usb_decodeUsbPac(&pac))
						{
							if (pac.pac.command == command)
							{
								//解析包
								{
									Mem.memcpy(prev, pac.pac.buf, (int)readSize);
									ret = true;
								}

							}
						}
					}
					else
					{
						if (ReadAsyn(&pac, command, timeout, timestart) == sizeof(USBPac))//后面已经先验证了
						{
							//解包
							{
								Mem.memcpy(prev, pac.pac.buf, (int)readSize);
								ret = true;
							}
						}
					}
				}
				else
				{
					ret = true;
				}
				
			}
			return ret;
		}
		//执行不需要返回多个数据的命令
		//返回数据是否正常
		public bool run(byte command, void* para, byte paraSize = 0, int timeout = 0, bool bNeedAck = true)
		{
			// Succeeds only when the reply decodes with command 2, or, when no ack is requested,
			// as soon as the send completes.
			USBPac pac;
			bool ret = false;
			int timestart = System.Environment.TickCount;
			Transef.usb_encodeUsbPac(&pac, command, para, paraSize, bNeedAck);
			if (SendPac(&pac, 1000) == sizeof(USBPac))
			{
				if (bNeedAck)
				{
					Mem.memset(&pac, 0, sizeof(USBPac));
					if (beInAutoReadMode == false)
					{
						int num = ReadPac(&pac, timeout);
						//解包
						if ((num == sizeof(USBPac)) && Transef.usb_decodeUsbPac(&pac))
						{
							if (pac.pac.command == 2)
							{
								ret = true;
							}

						}
					}
					else
					{
						if (ReadYesNoAsyn(&pac, timeout, timestart) == sizeof(USBPac))
						{
							if (pac.pac.command == 2)
							{
								ret = true;
							}
						}

					}
				}

				else
				{
					ret = true;
				}
			}
			return ret;
		}

		//判断是否已经进入了DFU程序
		public bool isInDFU()
		{
			// Sends command 3 with an ack and timeout 0, so in direct mode it waits without limit
			// for the reply.
			return run(3, null, 0, 0, true);
		}
		//对芯片进行加锁
		public bool ispLock()
		{
			return run(4, null, 0, 0, true);
		}
		//对芯片进行解锁
		public bool ispUnLock()
		{
			return run(5, null, 0, 0, true);
		}
		//开启ISP读
		public bool ispReadEnable()
		{
			// ispLock runs even if the unlock failed, so the chip is asked to relock whatever the
			// outcome.
			bool ret = false;
			if (ispUnLock())
			{
				ret = run(6, null, 0, 0, true);
			}
			ispLock();
			return ret;
		}
		//关闭ISP读
		public bool ispReadDisable()
		{
			bool ret = false;
			if (ispUnLock())
			{
				ret = run(7, null, 0, 0, true);
			}
			ispLock();
			return ret;
		}
		//擦除指定地址的页面
		public bool ispErasePage(UInt32 addr)
		{
			// The address is copied to a local so that its address can be sent as the 4 parameter
			// bytes. No ack is requested, so true means only that the packet was sent.
			UInt32 tAddr = addr;
			return run(8, &tAddr, 4, 1000, false);
		}
		//往指定地址写数据
		public bool ispWrite(UInt32 addr, void* data, byte size)
		{
			// Parameters are a 4-byte little-endian address, a size byte, then size data bytes
			// from offset 5. The 64-byte buffer limits size to 59, and the length sent is size +
			// 5. No ack is requested.
			byte i;
			byte[] buf = new byte[64];
			byte* pData = (byte*)data;
			buf[0] = (byte)((addr >> 0) & 0xff);
			buf[1] = (byte)((addr >> 8) & 0xff);
			buf[2] = (byte)((addr >> 16) & 0xff);
			buf[3] = (byte)((addr >> 24) & 0xff);

			buf[4] = size;

			for (i = 0; i < size; i++)
			{
				buf[5 + i] = *(pData + i);
			}
			IntPtr p = Marshal.AllocHGlobal(buf.Length);
			Marshal.Copy(buf, 0, p, buf.Length);
			bool result = run(9, (void*)p, (byte)(size + 5), 1000, false);
			Marshal.FreeHGlobal(p);
			return result;
		}
		public bool ispWrite(UInt32 addr, byte[] data, byte size)
		{
			byte i;
			byte[] buf = new byte[64];
			buf[0] = (byte)((addr >> 0) & 0xff);
			buf[1] = (byte)((addr >> 8) & 0xff);
			buf[2] = (byte)((addr >> 16) & 0xff);
			buf[3] = (byte)((addr >> 24) & 0xff);

			buf[4] = size;

			for (i = 0; i < size; i++)
			{
				buf[5 + i] = data[i];
			}
			IntPtr p = Marshal.AllocHGlobal(buf.Length);
			Marshal.Copy(buf, 0, p, buf.Length);
			bool result = run(9, (void*)p, (byte)(size + 5), 1000, false);
			Marshal.FreeHGlobal(p);
			return result;
		}
		//往指定地址的出校区写数据
		//addr - 数据起始地址
		//data - 要往芯片里面写的数据
		//size - 数据大小
		public bool ispWriteHuge(UInt32 addr, void* data, UInt32 size)
		{
			// Writes in 40-byte chunks at increasing addresses and stops at the first failed
			// chunk. For example, size 100 writes 40 bytes at addr, 40 at addr+40 and 20 at
			// addr+80.
			bool bAll = true;
			byte hadOnceSize;
			UInt32 hadWriteSize = 0;
			UInt32 hadAddrSize;
			byte* pData = (byte*)data;
			hadAddrSize = addr;
			while (hadWriteSize < size)
			{
				hadOnceSize = 40;
				if ((hadOnceSize + hadWriteSize) > size)
				{
					hadOnceSize = (byte)(size - hadWriteSize);
				}
				if (!ispWrite(hadAddrSize, pData, hadOnceSize))
				{
					bAll = false;
					break;
				}
				pData += hadOnceSize;
				hadWriteSize += hadOnceSize;
				hadAddrSize += hadOnceSize;
			}
			return bAll;
		}
		public bool ispWriteHuge(UInt32 addr, byte[] data, UInt32 size)
		{
			bool bAll = true;
			byte hadOnceSize;
			UInt32 hadWriteSize = 0;
			UInt32 hadAddrSize;
			// The first size bytes are copied to unmanaged memory so that chunks can be passed to
			// the pointer overload of ispWrite.
			IntPtr p = Marshal.AllocHGlobal((int)size);
			Marshal.Copy(data, 0, p, (int)size);
			byte* pData = (byte*)p;
			hadAddrSize = addr;
			while (hadWriteSize < size)
			{
				hadOnceSize = 40;
				if ((hadOnceSize + hadWriteSize) > size)
				{
					hadOnceSize = (byte)(size - hadWriteSize);
				}
				if (!ispWrite(hadAddrSize, pData, hadOnceSize))
				{
					bAll = false;
					break;
				}
				pData += hadOnceSize;
				hadWriteSize += hadOnceSize;
				hadAddrSize += hadOnceSize;
			}
			Marshal.FreeHGlobal(p);
			return bAll;
		}

		//往指定地址读数据
		public bool ispRead(UInt32 addr, void* data, byte size)
		{
			// Parameters are a 4-byte little-endian address and a size byte. runR is called with
			// its default timeout of 0, and its reply's first size bytes land in data.
			byte[] buf = new byte[5];
			buf[0] = (byte)((addr >> 0) & 0xff);
			buf[1] = (byte)((addr >> 8) & 0xff);
			buf[2] = (byte)((addr >> 16) & 0xff);
			buf[3] = (byte)((addr >> 24) & 0xff);

			buf[4] = size;
			IntPtr p = Marshal.AllocHGlobal(buf.Length);
			Marshal.Copy(buf, 0, p, buf.Length);
			bool result = runR(10, data, size, (void*)p, 5);

			Marshal.FreeHGlobal(p);
			return result;
		}
		public bool ispRead(UInt32 addr, byte[] data, byte size)
		{
			byte[] buf = new byte[5];
			buf[0] = (byte)((addr >> 0) & 0xff);
			buf[1] = (byte)((addr >> 8) & 0xff);
			buf[2] = (byte)((addr >> 16) & 0xff);
			buf[3] = (byte)((addr >> 24) & 0xff);

			buf[4] = size;
			IntPtr p = Marshal.AllocHGlobal(buf.Length);
			Marshal.Copy(buf, 0, p, buf.Length);

			// The reply goes through a temporary unmanaged block and is copied into data after
			// runR returns, whatever the result.
			IntPtr pp = Marshal.AllocHGlobal(size);
			bool result = runR(10, (void*)pp, size, (void*)p, 5);
			Marshal.Copy(pp, data, 0, (int)size);
			Marshal.FreeHGlobal(pp);
			Marshal.FreeHGlobal(p);
			return result;
		}
		/// <summary>
		/// The size is sent as 16 bits, low byte first. runRM then gathers it 40 bytes per reply,
		/// so 4000 bytes take 100 replies.
		/// </summary>
		public bool ispReadMore(UInt32 addr, void* data, UInt16 size)
		{
			byte[] buf = new byte[6];
			buf[0] = (byte)((addr >> 0) & 0xff);
			buf[1] = (byte)((addr >> 8) & 0xff);
			buf[2] = (byte)((addr >> 16) & 0xff);
			buf[3] = (byte)((addr >> 24) & 0xff);

			buf[4] = (byte)((size >> 0) & 0xff);
			buf[5] = (byte)((size >> 8) & 0xff);
			IntPtr p = Marshal.AllocHGlobal(buf.Length);
			Marshal.Copy(buf, 0, p, buf.Length);
			bool result = runRM(11, data, size, (void*)p, 6, 1000, true);
			Marshal.FreeHGlobal(p);
			return result;
		}
		public bool ispReadMore(UInt32 addr, byte[] data, UInt16 size)
		{
			byte[] buf = new byte[6];
			buf[0] = (byte)((addr >> 0) & 0xff);
			buf[1] = (byte)((addr >> 8) & 0xff);
			buf[2] = (byte)((addr >> 16) & 0xff);
			buf[3] = (byte)((addr >> 24) & 0xff);

			buf[4] = (byte)((size >> 0) & 0xff);
			buf[5] = (byte)((size >> 8) & 0xff);
			IntPtr p = Marshal.AllocHGlobal(buf.Length);
			Marshal.Copy(buf, 0, p, buf.Length);

			IntPtr pp = Marshal.AllocHGlobal(size);
			bool result = runRM(11, (void*)pp, size, (void*)p, 6, 1000, true);
			Marshal.Copy(pp, data, 0, (int)size);
			Marshal.FreeHGlobal(pp);

			Marshal.FreeHGlobal(p);
			return result;
		}

		//往指定地址的芯片内部读数据
		//addr - 数据起始地址
		//data - 要往芯片里面写的数据
		//size - 数据大小
		public bool ispReadHuge(UInt32 addr, void* data, UInt32 size)
		{
			// Reads in chunks of up to 4000 bytes through ispReadMore and stops at the first
			// failure. For example, size 9000 reads 4000, 4000, then 1000 bytes.
			bool bAll = true;
			UInt16 hadOnceSize;
			UInt32 hadWriteSize = 0;
			UInt32 hadAddrSize;
			byte* pData = (byte*)data;
			hadAddrSize = addr;

			while (hadWriteSize < size)
			{
				hadOnceSize = 4000;
				if ((hadOnceSize + hadWriteSize) > size)
				{
					hadOnceSize = (UInt16)(size - hadWriteSize);
				}
				if (!ispReadMore(hadAddrSize, pData, hadOnceSize))
				{
					bAll = false;
					break;
				}
				pData += hadOnceSize;
				hadWriteSize += hadOnceSize;
				hadAddrSize += hadOnceSize;
			}

			return bAll;
		}
		public bool ispReadHuge(UInt32 addr, byte[] data, UInt32 size)
		{
			bool bAll = true;
			UInt16 hadOnceSize;
			UInt32 hadWriteSize = 0;
			UInt32 hadAddrSize;
			// The data are assembled in one unmanaged block, and all size bytes are copied into
			// data after the loop.
			IntPtr pp = Marshal.AllocHGlobal((int)size);
			byte* pData = (byte*)pp;
			hadAddrSize = addr;
			while (hadWriteSize < size)
			{
				hadOnceSize = 4000;
				if ((hadOnceSize + hadWriteSize) > size)
				{
					hadOnceSize = (UInt16)(size - hadWriteSize);
				}
				if (!ispReadMore(hadAddrSize, pData, hadOnceSize))
				{
					bAll = false;
					break;
				}
				pData += hadOnceSize;
				hadWriteSize += hadOnceSize;
				hadAddrSize += hadOnceSize;
			}
			Marshal.Copy(pp, data, 0, (int)size);
			Marshal.FreeHGlobal(pp);

			return bAll;
		}

		//在指定位置显示指定长度的文本
		//x - 横坐标位置，0~122
		//y - 纵坐标位置，0~7
		//text - 要显示的文本
		public bool lcdDrawText(UInt16 x, UInt16 y, string text)
		{
			// Builds a 52-byte parameter block: x in the low 16 bits and y in the high 16 bits of
			// the first 4 bytes (x 1 and y 8 give 0x00080001), a count byte, then at most 47
			// characters from offset 5. Each character is cut to its low byte, and the full 52
			// bytes are sent.
			byte* pBuf;
			UInt32* pPara;
			IntPtr p = Marshal.AllocHGlobal(52);
			Mem.memset((void*)p, 0, 52);
			pPara = (UInt32*)p;
			pBuf = (byte*)p;
			byte* px = pBuf + 4;
			*pPara = (UInt32)(x | (UInt32)(y << 16));
			int count = Math.Min(text.Length, 52 - 5);
			*px = (byte)(count);

			int i;
			for (i = 0; i < count; i++)
			{
				*(pBuf + (i + 5)) = (byte)(text.ElementAt<char>(i));
			}
			bool bOK = run(21, pBuf, 52, 1000, true);
			Marshal.FreeHGlobal(p);
			return bOK;
		}
		//清除LCD的全部显示
		public bool lcdClear()
		{
			line = 0;
			return run(22, null, 0, 1000, true);
		}
		public void lcdResetLine()
		{
			line = 0;
		}
		public bool lcdShowLine(string text)
		{
			// Row y is line * 8, so successive calls draw at y 0, 8, 16 and so on, each at x 1.
			bool bRet = lcdDrawText(1, (ushort)(line * 8), text);
			line++;
			return bRet;
		}
		//MCU软复位
		public bool mcuRst()
		{
			// Command 23 is sent with an ack and a 1000 ms timeout.
			return run(23, null, 0, 1000, true);
		}
		//获取共享核心中复制类似的信息
		public bool apGetCoreCopyright(ref string copyright)
		{
			bool ret = false;
			IntPtr p = Marshal.AllocHGlobal(256);
			byte* pBuf = (byte*)p;
			// Reads 256 bytes at dfuCoreAddr. The text is taken as three NUL-terminated strings
			// laid end to end; with fewer than three NULs there is no copyright and false is returned.
			if (ispReadHuge(dfuCoreAddr, pBuf,256))
			{
				// Holds the offsets of the first three zero bytes; because 0 marks an unset slot,
				// a zero byte at offset 0 is not recorded. For example, the bytes "AB\0CD\0E\0"
				// give offsets 2, 5 and 7 and the result "AB CD E".
				byte[] num = { 0, 0, 0 };
				UInt32 i;
				for (i = 0; i < 256; i++)
				{
					if (*(pBuf + i) == 0)
					{
						if(num[0] == 0)
						{
							num[0] = (byte)i;
						}
						else if (num[1] == 0)
						{
							num[1] = (byte)i;
						}
						else if (num[2] == 0)
						{
							num[2] = (byte)i;
							break;
						}
					}
				}
				
				// Each string starts one byte past the NUL before it.
				if (num[2] != 0)
				{
					string coporation = Encoding.UTF8.GetString(pBuf, num[0]) + " ";
					string product = Encoding.UTF8.GetString((pBuf + num[0] + 1), num[1] - num[0] - 1) + " ";
					string version = Encoding.UTF8.GetString((pBuf + num[1] + 1), num[2] - num[1] - 1);

					copyright = coporation + product + version;

					ret = true;
				}
			}
			Marshal.FreeHGlobal(p);
			return ret;
		}
		//擦除App区域
		public bool apEraseAppArea()
		{
			// Posts 0, unlocks, erases appPagesSum pages from appStartAddr, advancing by each
			// page's size, then relocks and posts 100. With four pages, progress runs 25, 50, 75,
			// 100. When appAreaSize is 0 nothing is erased and true is returned.
			bool bAll = true;
			if (m_Context != null)
			{
				m_Context.Post(spCbk, 0);
			}
			if (appAreaSize > 0)
			{
				UInt32 hadErase = 0;

				if (ispUnLock())
				{
					UInt32 addr = appStartAddr;


					while (hadErase < appPagesSum)
					{
						if (!ispErasePage(addr))
						{
							bAll = false;
							break;
						}
						//擦除一个页面
						addr += pageSize[hadErase]; //偏移到下一个页面
						hadErase++;//已经擦除了一个页面
						if (m_Context != null)
						{
							m_Context.Post(spCbk, (int)(hadErase * 100 / appPagesSum));
						}
					}
				}
				ispLock();
			}
			if (m_Context != null)
			{
				m_Context.Post(spCbk, 100);

			}
			return bAll;
		}
		//擦除App区域
		public bool apEraseByUseArea(UInt32 useArea)
		{
			// Erases whole pages from appStartAddr until at least useArea bytes are covered or the
			// page table runs out. With 1024-byte pages and useArea 2500, three pages (3072 bytes)
			// are erased. Progress posted is erased * 100 / useArea.
			bool bAll = true;
			if (m_Context != null)
			{
				m_Context.Post(spCbk, 0);
			}
			if (appAreaSize > 0)
			{
				UInt32 erased = 0;
				UInt32 index;

				index = 0;
				if (ispUnLock())
				{
					UInt32 addr = appStartAddr;


					while (erased < useArea && index < appPagesSum)
					{
						if (!ispErasePage(addr))
						{
							bAll = false;
							break;
						}
						erased += pageSize[index];
						//擦除一个页面
						addr += pageSize[index]; //偏移到下一个页面
						index++;

						if (m_Context != null)
						{
							m_Context.Post(spCbk, (int)(erased * 100 / useArea));

						}
					}
				}
				ispLock();
			}
			if (m_Context != null)
			{
				m_Context.Post(spCbk, 100);

			}
			return bAll;
		}

	//将app安装到芯片里面
	public bool apInstallApp(string appPath)
		{
			// Reads the whole file, maps each byte through Transef.appCode, skips the
			// APPVerify-sized header, and writes the rest to appStartAddr in 1024-byte batches.
			// ispWriteHuge splits each batch into 40-byte packets. For a header of H bytes and a
			// file of H+2500, the batches are 1024, 1024 and 452.
			bool bAll = true;
			if (m_Context != null)
			{
				m_Context.Post(spCbk, 0);
			}
			if (File.Exists(appPath))
			{
				FileStream fs = File.Open(appPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				UInt32 fileSize = (UInt32)fs.Length;
				byte[] buf = new byte[fileSize];

				fs.Read(buf, 0, (int)fileSize);
				fs.Close();
				UInt32 i;
				for (i = 0; i < fileSize; i++)
				{
					// Every byte of the file is mapped through the appCode table before use, and
					// the leading APPVerify header is dropped. A file shorter than the header
					// is refused.
					buf[i] = Transef.appCode[buf[i]];
				}
				UInt32 hadWrite = 0;
				UInt32 oneBatchSize;
				UInt32 hadFilterVeritySize = (UInt32)sizeof(APPVerify); //删除校验头文件
				if (fileSize < hadFilterVeritySize)
				{
					// This return comes after 0 has been posted, so no final 100 is posted for a
					// file shorter than the header.
					return false;
				}
				fileSize -= hadFilterVeritySize;
				byte[] buf1 = new byte[1024];
				if (ispUnLock())
				{
					while (hadWrite < fileSize)
					{
						oneBatchSize = 1024;
						if (hadWrite + oneBatchSize > fileSize)
						{
							oneBatchSize = fileSize - hadWrite;
						}
						
						for (i = 0; i < oneBatchSize; i++)
						{
							buf1[i] = buf[hadFilterVeritySize + hadWrite + i];
						}
						if (!ispWriteHuge(appStartAddr + hadWrite, buf1, oneBatchSize))
						{
							bAll = false;
							break;
						}
						hadWrite += oneBatchSize;
						if (m_Context != null)
						{
							m_Context.Post(spCbk, (int)(hadWrite * 100 / fileSize));

						}
					}
					if (m_Context != null)
					{
						m_Context.Post(spCbk, 100);

					}

				}
				// Relocks whether or not the unlock and the writes succeeded.
				ispLock();
			}
			else
			{
				bAll = false;
			}
			return bAll;
		}
		//将App区域标记为校验通过
		public unsafe bool apMarkVerifyOK()
		{
			// Writes a 4-byte value at appStartAddr + 0xC00 and reads it back; true only when
			// unlock, write and read all succeed and the values match. A failure stops the chain
			// early, and ispLock still runs.
			bool bRet = false;
			UInt32 okValue = 0xFFFFFFFE;
			UInt32 val = 0;
			if (ispUnLock() && ispWrite(appStartAddr + 0xC00, &okValue, 4) && ispRead(appStartAddr + 0xC00, &val, 4))
			{
				if (val == okValue)
				{
					bRet = true;
				}
			}
			ispLock();
			return bRet;
		}
		//将App区域标记为不可用，使之不能继续使用
		public unsafe bool apMarkDisable()
		{
			// Unlike apMarkVerifyOK, the page at markAddr is erased before the 4-byte value is
			// written and read back for comparison.
			bool bRet = false;
			UInt32 fsValue = 0x12345678;
			UInt32 val = 0;
			if (ispUnLock() && ispErasePage(markAddr) && ispWrite(markAddr, &fsValue, 4) && ispRead(markAddr, &val, 4))
			{
				if (val == fsValue)
				{
					bRet = true;
				}
			}
			ispLock();
			return bRet;
		}

		//验证App区域里面的固件是否和文件的固件一致
		public bool apVerifyApp(string appPath)
		{
			// Decodes and strips the file as apInstallApp does, then reads the app area back in
			// 1024-byte batches and compares byte by byte, stopping at the first mismatch or read
			// failure. No unlock or lock is done around the reads.
			bool bAll = true;
			if (m_Context != null)
			{
				m_Context.Post(spCbk, 0);
			}
			if (File.Exists(appPath))
			{
				FileStream fs = File.Open(appPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				UInt32 fileSize = (UInt32)fs.Length;
				byte[] buf = new byte[fileSize];

				fs.Read(buf, 0, (int)fileSize);
				fs.Close();
				UInt32 i;
				for (i = 0; i < fileSize; i++)
				{
					buf[i] = Transef.appCode[buf[i]];
				}
				UInt32 hadCheck = 0;
				UInt32 oneBatchSize;
				UInt32 hadFilterVeritySize = (UInt32)sizeof(APPVerify); //删除校验头文件
				if (fileSize < hadFilterVeritySize)
				{
					return false;
				}
				fileSize -= hadFilterVeritySize;
				byte[] buf1 = new byte[1024];
				while (hadCheck < fileSize)
				{
					oneBatchSize = 1024;
					if (hadCheck + oneBatchSize > fileSize)
					{
						oneBatchSize = fileSize - hadCheck;
					}
					
					if (!ispReadHuge(appStartAddr + hadCheck, buf1, oneBatchSize))
					{
						bAll = false;
						break;
					}
					//对比两个buf是否一样
					bool bOK = true;
					for (i = 0; i < oneBatchSize; i++)
					{
						if (buf1[i] != buf[hadFilterVeritySize + hadCheck + i])
						{
							bOK = false;
							break;
						}
					}
					if (!bOK)
					{
						bAll = false;
						break;
					}
					hadCheck += oneBatchSize;
					if (m_Context != null)
					{
						m_Context.Post(spCbk, (int)(hadCheck * 100 / fileSize));

					}
				}
			}
			else
			{
				bAll = false;
			}
			if (m_Context != null)
			{
				m_Context.Post(spCbk, 100);

			}
			return bAll;
		}


		/*
		 * 
		 * 
		 * 从buf[addr] 开始连续读取size个字节，按照eeprom的方式。。
		 * 
		 * 
		 -------------------------------------------------------------
		| BL_cmd |     Reserved(1Byte)|numBytes| Address(BL_eepAddr)|
		 -------------------------------------------------------------
		 */
		public bool ap_eeprom_read_one_pac_asyn(UInt32 addr, UInt32 size, void* pbuf, UInt32 timeout)
		{
			// Sends command 25 with a 4-byte little-endian address and a 2-byte little-endian size
			// and no ack flag. The reply is taken from the buffer with ReadAsyn, so it can arrive
			// only while the read thread is running. Success needs the reply's length to equal
			// size exactly.
			USBPac pac;
			byte[] buf = new byte[6];
			buf[0] = (byte)((addr >> 0) & 0xff);
			buf[1] = (byte)((addr >> 8) & 0xff);
			buf[2] = (byte)((addr >> 16) & 0xff);
			buf[3] = (byte)((addr >> 24) & 0xff);
			buf[4] = (byte)((size >> 0) & 0xff);
			buf[5] = (byte)((size >> 8) & 0xff);
			
			Transef.usb_encodeUsbPac(&pac, 25, buf, 6, false);
			int startTime = System.Environment.TickCount;
			if (SendPac(&pac, 1000) == sizeof(USBPac))
			{
				if (ReadAsyn(&pac, 25, (int)timeout, startTime) == sizeof(USBPac))
				{
					//解包
					{
						if (pac.pac.length == size)
						{
							Mem.memcpy(pbuf, pac.pac.buf, (int)pac.pac.length);
							return true;
						}
					}
				}
			}
			
			return false;
		}
		/// <summary>
		/// Reads in pieces of up to 52 bytes, each with its own 1000 ms wait, pausing 10 ms between
		/// pieces. Size 120 takes 52, 52 and 16 bytes. The overall timeout is checked only after
		/// each piece, and the result is true only when every byte was read.
		/// </summary>
		public bool ap_eeprom_read_more_asyn(UInt32 addr, UInt32 size, void* pbuf, UInt32 timeout)
		{
			UInt32 hadRead;
			byte* pread;
			UInt32 pageaddr = addr, count;
			hadRead = 0;
			pread = (byte*)pbuf;
			int startTime = System.Environment.TickCount;

			while (hadRead < size)
			{
				count = 52; //一次最多读取52个 
				if (count + hadRead > size)
				{
					count = size - hadRead;
				}
				if (!ap_eeprom_read_one_pac_asyn(pageaddr + hadRead, count, pread + hadRead, 1000))
				{
					break;
				}
				hadRead += count;
				Thread.Sleep(10);
				if (System.Environment.TickCount >= (startTime + (int)timeout))
				{
					break;
				}
			}
			if (hadRead == size)
			{
				return true;
			}
			return false;
		}


	};
	
	
}
