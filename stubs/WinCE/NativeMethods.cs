// Stand-in for Windows CE's coredll (kernel objects, CreateFile/DeviceIoControl and the board's
// drivers behind them). On the device these were P/Invoke declarations; here each call is
// answered from the in-memory Board. Handles are small integers from a table, so the HAL's
// ToInt32() tests hold; events are real wait handles.
namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;

    public static partial class NativeMethods
    {
        public const uint INFINITE = 0xFFFFFFFF;

        private const int WAIT_TIMEOUT = 0x102;
        private const int WAIT_FAILED = -1;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        // Driver IOCTLs answered here (the HAL's driver classes name the same codes).
        private const uint IOCTL_CRI_GET_CRI_DATA_DOOR_1_CMD = 0x00221FC0;
        private const uint IOCTL_CRI_GET_CRI_DATA_DOOR_2_CMD = 0x00221FC4;
        private const uint IOCTL_SPI_TRANSACTION = 0x001B2004;
        private const uint IOCTL_ADC_READ = 0x001B2008;
        private const uint IOCTL_FMD_GET_INFO = 0x00071FB0;
        private const uint IOCTL_DISK_WRITE_SECTOR = 0x0022A000;
        private const uint IOCTL_DISK_READ_SECTOR = 0x0022A004;
        private const uint IOCTL_DISK_DELETE_BLOCK = 0x0022A008;
        private const uint IOCTL_DISK_BADBLOCK = 0x0022A00C;
        private const uint IOCTL_GPIO_CONFIGURE_PIN = 0x00222400;
        private const uint IOCTL_GPIO_SET_OUTPUTS = 0x00222404;
        private const uint IOCTL_GPIO_CLEAR_OUTPUTS = 0x00222408;
        private const uint IOCTL_GPIO_GET_INPUTS = 0x0022240C;
        private const uint IOCTL_I2C_READ = 0x00222440;
        private const uint IOCTL_I2C_WRITE = 0x00222444;

        private const int EepromAddress = 0x56;
        private const int FirstCardAddress = 0x20;

        private static readonly Dictionary<int, object> handles = new Dictionary<int, object>();
        private static int nextHandle = 0x1000;

        /// <summary>
        /// The devices CreateFile knows.
        /// </summary>
        private static readonly HashSet<string> devices = new HashSet<string> { "CRI1:", "DSK1:", "UFN1:", "SPI1:", "SPI2:", "GIO1:", "I2C1:" };

        internal static IntPtr AddHandle(object target)
        {
            lock (handles)
            {
                int handle = nextHandle++;
                handles[handle] = target;
                return new IntPtr(handle);
            }
        }

        internal static object GetHandle(IntPtr handle)
        {
            lock (handles)
            {
                object target;
                return handles.TryGetValue((int)handle.ToInt64(), out target) ? target : null;
            }
        }

        internal static bool RemoveHandle(IntPtr handle)
        {
            lock (handles)
            {
                return handles.Remove((int)handle.ToInt64());
            }
        }

        #region Kernel objects

        public static IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName)
        {
            EventWaitHandle waitHandle;
            lock (Board.Sync)
            {
                if (lpName == null || !Board.NamedEvents.TryGetValue(lpName, out waitHandle))
                {
                    waitHandle = new EventWaitHandle(bInitialState, bManualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset);
                    if (lpName != null)
                    {
                        Board.NamedEvents[lpName] = waitHandle;
                    }
                }
            }
            return AddHandle(waitHandle);
        }

        public static IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName)
        {
            EventWaitHandle waitHandle;
            lock (Board.Sync)
            {
                if (lpName == null || !Board.NamedEvents.TryGetValue(lpName, out waitHandle))
                {
                    return IntPtr.Zero;
                }
            }
            return AddHandle(waitHandle);
        }

        public static bool SetEvent(IntPtr hEvent)
        {
            EventWaitHandle waitHandle = GetHandle(hEvent) as EventWaitHandle;
            return waitHandle != null && waitHandle.Set();
        }

        public static int WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds)
        {
            return WaitForMultipleObjects(1, new IntPtr[] { hHandle }, 0, dwMilliseconds);
        }

        /// <summary>
        /// Waits for any one handle (bWaitAll is not used by the HAL) and returns the lowest
        /// signalled index, WAIT_TIMEOUT, or WAIT_FAILED when a handle is not an event.
        /// </summary>
        public static int WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, int bWaitAll, uint dwMilliseconds)
        {
            WaitHandle[] waitHandles = new WaitHandle[nCount];
            for (int i = 0; i < nCount; i++)
            {
                waitHandles[i] = GetHandle(lpHandles[i]) as WaitHandle;
                if (waitHandles[i] == null)
                {
                    return WAIT_FAILED;
                }
            }
            int result = WaitHandle.WaitAny(waitHandles, dwMilliseconds == INFINITE ? Timeout.Infinite : (int)dwMilliseconds);
            return result == WaitHandle.WaitTimeout ? WAIT_TIMEOUT : result;
        }

        public static int CloseHandle(IntPtr hObject)
        {
            closeSerialPort(GetHandle(hObject));
            return RemoveHandle(hObject) ? 1 : 0;
        }

        /// <summary>
        /// Sets the clock (UTC). The stand-in keeps the time in Board.SystemTime and leaves the
        /// host's clock alone; a date that does not exist is refused.
        /// </summary>
        public static bool SetSystemTime(ref SystemTimeStructure lpSystemTime)
        {
            try
            {
                DateTime time = new DateTime(lpSystemTime.year, lpSystemTime.month, lpSystemTime.day, lpSystemTime.hour,
                                             lpSystemTime.minute, lpSystemTime.second, lpSystemTime.milliseconds, DateTimeKind.Utc);
                lock (Board.Sync)
                {
                    Board.SystemTime = time;
                }
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// CE thread priorities have no meaning here; the call succeeds.
        /// </summary>
        public static int CeSetThreadPriority(IntPtr hThread, int nPriority)
        {
            // Any handle and any priority succeed here. The real CeSetThreadPriority refuses an
            // invalid handle or a priority outside 0 to 255.
            return 1;
        }

        #endregion

        // The COMn: ports are handed on to the serial-port stand-in (NativeMethods.Serial.cs).
        static partial void openSerialPort(string portName, ref IntPtr handle);

        static partial void closeSerialPort(object target);

        #region Device manager

        public static IntPtr FindFirstDevice(DeviceSearchType searchType, IntPtr searchParam, ref DevMgrDeviceInformationStructure pdi)
        {
            // The searchParam is read as a BSTR whatever the searchType is, and it is matched
            // exactly against the active device names. The real FindFirstDevice interprets
            // searchParam according to the search type.
            string name = Marshal.PtrToStringBSTR(searchParam);
            lock (Board.Sync)
            {
                if (!Board.ActiveDevices.Contains(name))
                {
                    return INVALID_HANDLE_VALUE;
                }
            }
            // Only szDeviceName is filled in here. The real call also fills the structure's other
            // fields, such as the device handle and the legacy name.
            pdi.szDeviceName = name;
            return AddHandle(name);
        }

        public static bool FindClose(IntPtr hFindDevice)
        {
            return RemoveHandle(hFindDevice);
        }

        /// <summary>
        /// Loads a driver from its registry key; the one key the HAL activates brings up the USB
        /// host controller, HCD1.
        /// </summary>
        public static IntPtr ActivateDeviceEx(string lpszDevKey, IntPtr lpRegEnts, uint cRegEnts, IntPtr lpvParam)
        {
            if (lpszDevKey != @"Drivers\NotActiveAtBoot\USBHOST")
            {
                return IntPtr.Zero;
            }
            lock (Board.Sync)
            {
                Board.ActiveDevices.Add("HCD1");
            }
            return AddHandle("HCD1");
        }

        #endregion

        #region Files and drivers

        /// <summary>
        /// Opens a board driver by name ("CRI1:", "COM1:", ...); INVALID_HANDLE_VALUE for a name
        /// the board does not have.
        /// </summary>
        public static IntPtr CreateFile(string lpFileName, FileAccess dwDesiredAccess, FileShare dwShareMode, IntPtr lpSecurityAttributes,
                                        CreationDisposition dwCreationDisposition, FileAttribute dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            if (lpFileName != null && lpFileName.StartsWith("COM") && lpFileName.EndsWith(":"))
            {
                IntPtr port = INVALID_HANDLE_VALUE;
                openSerialPort(lpFileName.TrimEnd(':'), ref port);
                return port;
            }
            if (lpFileName == null || !devices.Contains(lpFileName))
            {
                return INVALID_HANDLE_VALUE;
            }
            return AddHandle(lpFileName);
        }

        private static string device(IntPtr hDevice)
        {
            return GetHandle(hDevice) as string;
        }

        /// <summary>
        /// UFN1: (USB function): the connect, scan, dismount and mount requests.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            // None of the DeviceIoControl overloads here write to lpBytesReturned. The real
            // DeviceIoControl stores the number of bytes it returned there.
            if (device(hDevice) != "UFN1:" || dwIoControlCode < 0x222000 || dwIoControlCode > 0x22200C)
            {
                return 0;
            }
            lock (Board.Sync)
            {
                Board.UsbCalls.Add(dwIoControlCode);
            }
            return 1;
        }

        /// <summary>
        /// CRI1: hands over the oldest card read of the door; 0 when none is waiting.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref CriStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "CRI1:")
            {
                return 0;
            }
            int door = dwIoControlCode == IOCTL_CRI_GET_CRI_DATA_DOOR_1_CMD ? 0 : dwIoControlCode == IOCTL_CRI_GET_CRI_DATA_DOOR_2_CMD ? 1 : -1;
            lock (Board.Sync)
            {
                if (door < 0 || Board.CriQueues[door].Count == 0)
                {
                    return 0;
                }
                lpInBuffer = Board.CriQueues[door].Dequeue();
            }
            return 1;
        }

        /// <summary>
        /// SPI1: chip select 0 is the AT45 data flash; SPI2's devices (SD, DAC, accelerometer)
        /// answer 0xFF.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref SpiTransactionStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            string bus = device(hDevice);
            if ((bus != "SPI1:" && bus != "SPI2:") || dwIoControlCode != IOCTL_SPI_TRANSACTION)
            {
                return 0;
            }
            byte[] transmit = new byte[lpInBuffer.bufferSize];
            Marshal.Copy(lpInBuffer.transmitBufferAddress, transmit, 0, transmit.Length);
            byte[] receive;
            lock (Board.Sync)
            {
                if (Board.takeFailure())
                {
                    return 0;
                }
                receive = (bus == "SPI1:" && lpInBuffer.chipSelect == 0) ? DataFlashChip45.Transfer(transmit) : null;
            }
            if (lpInBuffer.receiveBufferAddress != IntPtr.Zero)
            {
                if (receive == null)
                {
                    receive = new byte[transmit.Length];
                    for (int i = 0; i < receive.Length; i++)
                    {
                        receive[i] = 0xFF;
                    }
                }
                Marshal.Copy(receive, 0, lpInBuffer.receiveBufferAddress, receive.Length);
            }
            return 1;
        }

        /// <summary>
        /// SPI2: the ADC read: fills in the count of the device's channel.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref AdcReadStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "SPI2:" || dwIoControlCode != IOCTL_ADC_READ)
            {
                return 0;
            }
            lock (Board.Sync)
            {
                int count;
                Board.AdcCounts.TryGetValue(Board.key((AdcDevice)lpInBuffer.device, (int)lpInBuffer.channel), out count);
                lpInBuffer.value = (uint)count;
            }
            return 1;
        }

        /// <summary>
        /// DSK1: the NAND geometry.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, ref NandFlashInfoStructure lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "DSK1:" || dwIoControlCode != IOCTL_FMD_GET_INFO)
            {
                return 0;
            }
            lpOutBuffer.numBlocks = Board.NandBlocks;
            lpOutBuffer.bytesPerSector = Board.NandBytesPerSector;
            lpOutBuffer.sectorsPerBlock = Board.NandSectorsPerBlock;
            lpOutBuffer.bytesPerBlock = (uint)(Board.NandBytesPerSector * Board.NandSectorsPerBlock);
            return 1;
        }

        /// <summary>
        /// DSK1: whether a block is bad, and block erase.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref int lpInBuffer, int nInBufferSize, ref int lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "DSK1:" || lpInBuffer < 0 || lpInBuffer >= Board.NandBlocks)
            {
                return 0;
            }
            lock (Board.Sync)
            {
                if (dwIoControlCode == IOCTL_DISK_BADBLOCK)
                {
                    lpOutBuffer = Board.NandBadBlocks.Contains(lpInBuffer) ? 1 : 0;
                    return 1;
                }
                if (dwIoControlCode == IOCTL_DISK_DELETE_BLOCK && !Board.NandBadBlocks.Contains(lpInBuffer))
                {
                    for (uint sector = 0; sector < Board.NandSectorsPerBlock; sector++)
                    {
                        Board.NandSectors.Remove((uint)lpInBuffer * Board.NandSectorsPerBlock + sector);
                    }
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// DSK1: one sector written from, or read into, the caller's buffer.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref NandFlashReadWriteStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "DSK1:" || lpInBuffer.sectorNumber >= Board.NandBlocks * Board.NandSectorsPerBlock)
            {
                return 0;
            }
            lock (Board.Sync)
            {
                if (Board.NandBadBlocks.Contains((int)(lpInBuffer.sectorNumber / Board.NandSectorsPerBlock)))
                {
                    return 0;
                }
                if (dwIoControlCode == IOCTL_DISK_WRITE_SECTOR && !Board.NandFailWrites)
                {
                    byte[] sector = new byte[Board.NandBytesPerSector];
                    Marshal.Copy(lpInBuffer.bufferAddress, sector, 0, sector.Length);
                    Board.NandSectors[lpInBuffer.sectorNumber] = sector;
                    return 1;
                }
                if (dwIoControlCode == IOCTL_DISK_READ_SECTOR)
                {
                    byte[] sector = Board.ReadNand((int)lpInBuffer.sectorNumber * Board.NandBytesPerSector, Board.NandBytesPerSector);
                    Marshal.Copy(sector, 0, lpInBuffer.bufferAddress, sector.Length);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// GIO1: pin configuration (recorded nowhere: the stand-in's pins work either way).
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref GpioConfigureStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            return (device(hDevice) == "GIO1:" && dwIoControlCode == IOCTL_GPIO_CONFIGURE_PIN && lpInBuffer.port < 3 && lpInBuffer.pin < 32) ? 1 : 0;
        }

        /// <summary>
        /// GIO1: sets or clears the output bits in value, or fills value with the input levels.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref GpioPortStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "GIO1:" || lpInBuffer.port >= 3)
            {
                return 0;
            }
            int port = (int)lpInBuffer.port;
            lock (Board.Sync)
            {
                switch (dwIoControlCode)
                {
                    case IOCTL_GPIO_SET_OUTPUTS:
                        Board.GpioLatch[port] |= lpInBuffer.value;
                        Board.GpioHistory[port].Add(Board.GpioLatch[port]);
                        return 1;
                    case IOCTL_GPIO_CLEAR_OUTPUTS:
                        Board.GpioLatch[port] &= ~lpInBuffer.value;
                        Board.GpioHistory[port].Add(Board.GpioLatch[port]);
                        return 1;
                    case IOCTL_GPIO_GET_INPUTS:
                        lpInBuffer.value = Board.GpioInputs[port];
                        return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// I2C1: read. The EEPROM (0x56, 16-bit address), the port expanders (register number) and
        /// the expansion cards (register 0 with a 1-byte address: identity; no address: status).
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref I2cReadStructure lpInBuffer, int nInBufferSize, byte[] lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "I2C1:" || dwIoControlCode != IOCTL_I2C_READ)
            {
                return 0;
            }
            int address = (int)lpInBuffer.deviceAddress;
            int register = (int)lpInBuffer.registerAddress;
            lock (Board.Sync)
            {
                if (Board.takeFailure())
                {
                    return 0;
                }
                byte[] source = null;
                int start = 0;
                if (address == EepromAddress)
                {
                    source = Board.Eeprom;
                    start = register;
                }
                else if (Board.Expanders.ContainsKey(address))
                {
                    source = Board.Expanders[address];
                    start = register;
                }
                else if ((address & ~1) >= FirstCardAddress && (address & ~1) < FirstCardAddress + 8)
                {
                    int slot = ((address & ~1) - FirstCardAddress) / 2;
                    source = lpInBuffer.registerAddressLength == 0 ? Board.CardStatus[slot] : Board.CardIdentity[slot];
                }
                if (source == null || start + nOutBufferSize > source.Length)
                {
                    return 0;
                }
                Array.Copy(source, start, lpOutBuffer, 0, nOutBufferSize);
            }
            return 1;
        }

        /// <summary>
        /// I2C1: write. The in buffer is the I2cReadStructure's three words (device, register,
        /// register length) followed by the data.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, byte[] lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            if (device(hDevice) != "I2C1:" || dwIoControlCode != IOCTL_I2C_WRITE || nInBufferSize < 12)
            {
                return 0;
            }
            int address = BitConverter.ToInt32(lpInBuffer, 0);
            int register = BitConverter.ToInt32(lpInBuffer, 4);
            int length = nInBufferSize - 12;
            lock (Board.Sync)
            {
                if (Board.takeFailure())
                {
                    return 0;
                }
                byte[] target = address == EepromAddress ? Board.Eeprom : Board.Expanders.ContainsKey(address) ? Board.Expanders[address] : null;
                if (target != null && register + length <= target.Length)
                {
                    Array.Copy(lpInBuffer, 12, target, register, length);
                    if (target == Board.Eeprom)
                    {
                        BoardFolder.Store(BoardFolder.EepromFile, target, register, length);
                    }
                    return 1;
                }
                if ((address & ~1) >= FirstCardAddress && (address & ~1) < FirstCardAddress + 8)
                {
                    int slot = ((address & ~1) - FirstCardAddress) / 2;
                    if (Board.CardIdentity[slot] == null)
                    {
                        return 0;
                    }
                    byte[] command = new byte[length];
                    Array.Copy(lpInBuffer, 12, command, 0, length);
                    Board.CardCommands[slot].Add(command);
                    return 1;
                }
            }
            return 0;
        }

        #endregion
    }
}
