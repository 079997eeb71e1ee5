namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Runtime.InteropServices;

    // Structures and enums of the Windows CE calls and board drivers that OS.cs does not hold.

    /// <summary>
    /// SYSTEMTIME: the clock as SetSystemTime takes it (UTC).
    /// </summary>
    public struct SystemTimeStructure
    {
        public short year;
        public short month;
        public short dayOfWeek;
        public short day;
        public short hour;
        public short minute;
        public short second;
        public short milliseconds;
    }

    /// <summary>
    /// IOCTL_SERIAL_PURGE input: the SERIAL_PURGE_* bits.
    /// </summary>
    public struct SerialPurgeStructure
    {
        public uint Flags;
    }

    /// <summary>
    /// The chip selects of the two SPI buses.
    /// </summary>
    public enum SpiDevice
    {
        DataFlash,
        Sd,
        Dac,
        Accelerometer
    }

    /// <summary>
    /// IOCTL_SPI_TRANSACTION input: one full-duplex transfer of bufferSize bytes. A zero receive
    /// address makes it transmit-only.
    /// </summary>
    public struct SpiTransactionStructure
    {
        public uint chipSelect;
        public IntPtr transmitBufferAddress;
        public IntPtr receiveBufferAddress;
        public uint bufferSize;
    }

    /// <summary>
    /// The ADC read IOCTL on the SPI2 bus driver: the driver fills value with the raw 10-bit count.
    /// </summary>
    public struct AdcReadStructure
    {
        public uint device;
        public uint channel;
        public uint value;
    }

    /// <summary>
    /// FlashInfo, the NAND geometry IOCTL_FMD_GET_INFO returns.
    /// </summary>
    public struct NandFlashInfoStructure
    {
        public uint flashType;
        public uint numBlocks;
        public uint bytesPerBlock;
        public ushort sectorsPerBlock;
        public ushort bytesPerSector;
    }

    /// <summary>
    /// One NAND sector read or write: the sector and the address of a bytesPerSector buffer.
    /// </summary>
    public struct NandFlashReadWriteStructure
    {
        public uint sectorNumber;
        public IntPtr bufferAddress;
    }

    /// <summary>
    /// STOREINFO of the CE storage manager.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StoreInfo
    {
        public uint cbSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szStoreName;
        public uint dwDeviceClass;
        public uint dwDeviceType;
        public uint dwDeviceFlags;
        public uint dwBytesPerSector;
        public ulong snNumSectors;
        public ulong snFreeSectors;
        public ulong snBiggestPartCreatable;
        public FileTime ftCreated;
        public FileTime ftLastModified;
        public uint dwAttributes;
        public uint dwPartitionCount;
        public uint dwMountCount;
    }

    /// <summary>
    /// PARTINFO of the CE storage manager; dwAttributes bit 0x10 means mounted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PartInfo
    {
        public uint cbSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPartitionName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szFileSys;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szVolumeName;
        public ulong snNumSectors;
        public FileTime ftCreated;
        public FileTime ftLastModified;
        public uint dwAttributes;
        public byte bPartType;
    }

    /// <summary>
    /// PARTINFO dwAttributes bits.
    /// </summary>
    [Flags]
    public enum PartitionAttributes : uint
    {
        Mounted = 0x00000010
    }

    /// <summary>
    /// Which FAT tables ScanPartition checks.
    /// </summary>
    public enum ScanPartitionType
    {
        FirstFatTable,
        SecondFatTable,
        BothFatTables
    }

    /// <summary>
    /// SCAN_OPTIONS of the FAT utilities.
    /// </summary>
    public struct ScanOptions
    {
        public uint dwFatToUse;
        public uint dwFlags;
    }

    /// <summary>
    /// SCAN_RESULTS of the FAT utilities.
    /// </summary>
    public struct ScanResults
    {
        public uint dwFatVersion;
        public uint dwPercentFragmented;
        public uint dwTotalErrors;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fConsistentFats;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fErrorNotFixed;
    }

    /// <summary>
    /// SCAN_PARAMS of ScanVolumeEx: options in, results out.
    /// </summary>
    public struct ScanParams
    {
        public uint cbSize;
        public ScanOptions so;
        public ScanResults sr;
        public IntPtr hevCancel;
        public IntPtr pfnProgress;
        public IntPtr pfnMessage;
    }

    /// <summary>
    /// IP_ADDR_STRING of the IP helper: one address and mask as text, chained by Next.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct IP_ADDR_STRING
    {
        internal IntPtr Next;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        internal string IpAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        internal string IpMask;
        internal uint Context;
    }
    /// <summary>
    /// IP_ADAPTER_INFO of the IP helper: one adapter, chained by Next.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct IP_ADAPTER_INFO
    {
        internal IntPtr Next;
        internal uint ComboIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
        internal string Description;
        internal uint AddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        internal byte[] Address;
        internal uint Index;
        internal uint Type;
        internal uint DhcpEnabled;
        internal IntPtr CurrentIpAddress;
        internal IP_ADDR_STRING IpAddressList;
        internal IP_ADDR_STRING GatewayList;
        internal IP_ADDR_STRING DhcpServer;
        [MarshalAs(UnmanagedType.Bool)]
        internal bool HaveWins;
        internal IP_ADDR_STRING PrimaryWinsServer;
        internal IP_ADDR_STRING SecondaryWinsServer;
        internal int LeaseObtained;
        internal int LeaseExpires;
    }
}
