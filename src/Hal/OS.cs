// The expansion card status the device loop reports (ExpansionCardStatus, named in Common's callers)
// is this card status byte: one definition under both names.
global using ExpansionCardStatus = Solrovia.Peripheral.Hal.ExpansionCardStatusByte;

namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public struct CriStructure
    {
        /// <summary>
        /// The buffer is stored inline at a fixed 32 bytes, so the uint fields after it sit at
        /// fixed offsets, and changing SizeConst moves them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] criBuffer;
        public uint criBufferLength;
        public uint readerNumber;
        public uint collisionOccurred;
    }

    public struct I2cReadStructure
    {
        public uint deviceAddress;
        public uint registerAddress;
        public uint registerAddressLength;
    }

    public struct FormatParams
    {
        /// <summary>
        /// Set to the structure size. fo and fr are embedded by value, so their fields count toward
        /// it.
        /// </summary>
        public uint cbSize;
        public FormatOptions fo;
        public FormatResults fr;
        public IntPtr pfnProgress;
        public IntPtr pfnMessage;
    }

    public struct FormatOptions
    {
        public uint dwClusSize;
        public uint dwRootEntries;
        public uint dwFatVersion;
        public uint dwNumFats;
        public uint dwFlags;
    }

    public struct FormatResults
    {
        public uint dwSectorsPerFat;
        public uint dwReservedSectors;
        public uint dwSectorsPerCluster;
        public uint dwRootSectors;
        public uint dwTotalSectors;
        public uint dwNumFats;
        public uint dwFatVersion;
    }


    public enum FatVersion : int
    {
        exFAT = 64,
        FAT32 = 32,
        FAT16 = 16,
        FAT12 = 12
    }

    [Flags]
    public enum FatUtilitiesFlags : int
    {
        FATUTIL_FULL_FORMAT = 0x0001,
        FATUTIL_FORMAT_TFAT = 0x0002,
        FATUTIL_DISABLE_MOUNT_CHK = 0x0004,
        FATUTIL_SECURE_WIPE = 0x0008,
        FATUTIL_FORMAT_EXFAT = 0x0010,

        /// <summary>
        /// Shares bit 0x0001 with FATUTIL_FULL_FORMAT, so the two cannot be told apart by value;
        /// comparisons, HasFlag and ToString treat them as the same member.
        /// </summary>
        FATUTIL_SCAN_VERIFY_FIX = 0x0001,   // 1: Verify and fix any minor corruption on volume
    }

    public struct GpioConfigureStructure
    {
        public uint port;
        public uint pin;
        public uint pullUpEnable;
        public uint outputEnable;
        public uint multiDriveEnable;
        public uint peripheralSelect;
        public uint pioEnable;
    }

    public struct GpioPortStructure
    {
        public uint port;
        public uint value;
    }

    public enum DataFlashChip : int
    {
        AT45DB161 = 44,
        AT45DB321 = 52,
        AT45DB642 = 60,
        AT45DB128 = 16,
        AT45DB081 = 36
    }

    public enum DeviceSearchType : int
    {
        /// <summary>
        /// Members take 0 to 4 in declaration order, so inserting or reordering one changes the
        /// value of every member after it.
        /// </summary>
        DeviceSearchByLegacyName = 0,
        DeviceSearchByDeviceName,
        DeviceSearchByBusName,
        DeviceSearchByGuid,
        DeviceSearchByParent
    }

    public enum EventFlags : int
    {
        Pulse = 1,
        Reset = 2,
        Set = 3
    }

    public struct ComStatStructure
    {
        public uint Flags;
        public uint cbInQue;
        public uint cbOutQue;
    }

    /// <summary>
    /// Field order and widths fix the native layout, as C# structs default to sequential, so
    /// reordering or resizing any field shifts every later offset. Flags carries the native
    /// bitfields packed into one uint.
    /// </summary>
    public struct DcbStructure
    {
        /// <summary>
        /// Win32 expects this set to the structure size, for example
        /// Marshal.SizeOf(typeof(DcbStructure)), before the call.
        /// </summary>
        public uint DCBlength;
        public uint BaudRate;
        public uint Flags;
        public ushort wReserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public byte XonChar;
        public byte XoffChar;
        public byte ErrorChar;
        public byte EofChar;
        public byte EvtChar;
        public ushort wReserved1;
    }

    /// <summary>
    /// The read total timeout is Multiplier × bytes requested + Constant, in milliseconds. A
    /// multiplier of 10, a constant of 100 and a 50-byte read give 600 ms.
    /// </summary>
    public struct CommTimeoutsStructure
    {
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }

    [Flags]
    public enum FileAccess : uint
    {
        //
        // Generic Section
        //

        GenericRead = 0x80000000,
        /// <summary>
        /// The underlying type is uint so the high bits fit. GenericRead | GenericWrite is
        /// 0xC0000000.
        /// </summary>
        GenericWrite = 0x40000000,
    }

    [Flags]
    public enum FileShare : uint
    {
        None = 0x00000000,
        /// <summary>
        /// Enables subsequent open operations on an object to request read access.
        /// Otherwise, other processes cannot open the object if they request read access.
        /// If this flag is not specified, but the object has been opened for read access, the function fails.
        /// </summary>
        Read = 0x00000001,
        /// <summary>
        /// Enables subsequent open operations on an object to request write access.
        /// Otherwise, other processes cannot open the object if they request write access.
        /// If this flag is not specified, but the object has been opened for write access or has a file mapping with write access, the function fails.
        /// </summary>
        Write = 0x00000002,
        /// <summary>
        /// Enables subsequent open operations on an object to request delete access.
        /// Otherwise, other processes cannot open the object if they request delete access.
        /// If this flag is not specified, but the object has been opened for delete access, the function fails.
        /// </summary>
        Delete = 0x00000004
    }

    /// <summary>
    /// Values start at 1, so default(CreationDisposition), which is zero, names no member and must
    /// be set explicitly.
    /// </summary>
    public enum CreationDisposition : uint
    {
        /// <summary>
        /// Creates a new file. The function fails if a specified file exists.
        /// </summary>
        New = 1,
        /// <summary>
        /// Creates a new file, always.
        /// If a file exists, the function overwrites the file, clears the existing attributes, combines the specified file attributes,
        /// and flags with FILE_ATTRIBUTE_ARCHIVE, but does not set the security descriptor that the SECURITY_ATTRIBUTES structure specifies.
        /// </summary>
        CreateAlways = 2,
        /// <summary>
        /// Opens a file. The function fails if the file does not exist.
        /// </summary>
        OpenExisting = 3,
        /// <summary>
        /// Opens a file, always.
        /// If a file does not exist, the function creates a file as if dwCreationDisposition were CREATE_NEW.
        /// </summary>
        OpenAlways = 4,
        /// <summary>
        /// Opens a file and truncates it so that its size is 0 (zero) bytes. The function fails if the file does not exist.
        /// The calling process must open the file with the GENERIC_WRITE access right.
        /// </summary>
        TruncateExisting = 5
    }

    [Flags]
    public enum FileAttribute : uint
    {
        /// <summary>
        /// A file that is read-only. Applications can read the file, but cannot write to or delete it.
        /// </summary>
        ReadOnly = 0x00000001,
        /// <summary>
        /// The file or directory is hidden. It is not included in an ordinary directory listing.
        /// </summary>
        Hidden = 0x00000002,
        /// <summary>
        /// A file or directory that the operating system uses a part of, or uses exclusively.
        /// </summary>
        System = 0x00000004,
        /// <summary>
        /// The handle identifies a directory.
        /// </summary>
        Directory = 0x00000010,
        /// <summary>
        /// A file or directory that is an archive file or directory. Applications typically use this attribute to mark files for backup or removal.
        /// </summary>
        Archive = 0x00000020,
        InRom = 0x00000040,
        /// <summary>
        /// A file that does not have other attributes set. This attribute is valid only when used alone.
        /// </summary>
        Normal = 0x00000080,
        /// <summary>
        /// A file that is being used for temporary storage.
        /// </summary>
        Temporary = 0x00000100,
        SpareFile = 0x00000200
    }

    /// <summary>
    /// A 64-bit native time split into halves, rebuilt as ((ulong)dwHighDateTime &lt;&lt; 32) |
    /// dwLowDateTime. A high half of 1 and a low half of 5 give 4294967301.
    /// </summary>
    public struct FileTime
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    [Flags]
    public enum ExpansionCardStatusByte
    {
        /// <summary>
        /// Online is zero, so it names the state with no bits set. status &amp; Online is always
        /// zero and HasFlag(Online) is always true.
        /// </summary>
        Online = 0x00,
        /// <summary>
        /// Reported for a slot that holds no card; a card's own byte never sets it.
        /// </summary>
        NotFitted = 0x100,
        StatusLedIsGood = 0x01,
        ConfigValid = 0x02,
        PowerOnSelfTestPass = 0x04,
        InvalidData = 0x08,
        TamperActive = 0x10,
        FuseBlown = 0x20,
        BootloaderReady = 0x40,
        DeviceRestarted = 0x80
    }

    /// <summary>
    /// Names are raw byte arrays, so CharSet affects no field here and decoding the text is left to
    /// the caller. DnsServerList is embedded by value, not referenced.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct FIXED_INFO
    {
        private const int MAX_HOSTNAME_LEN = 128;
        private const int MAX_DOMAIN_NAME_LEN = 128;
        private const int MAX_SCOPE_ID_LEN = 256;

        /// <summary>
        /// Win32 - [Char Array]*132,[MAX_HOSTNAME_LEN + 4(blank)]
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_HOSTNAME_LEN + 4)]
        internal Byte[] HostName;
        /// <summary>
        /// Win32 - [Char Array]*132,[MAX_DOMAIN_NAME_LEN + 4(blank)]
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DOMAIN_NAME_LEN + 4)]
        internal Byte[] DomainName;
        /// <summary>
        /// Win32 - pointer
        /// </summary>
        internal System.IntPtr CurrentDnsServer;
        /// <summary>
        /// Win32 - IP_ADDRESS_STRING Struct
        /// </summary>
        internal IP_ADDR_STRING DnsServerList;
        /// <summary>
        /// Win32 - int
        /// </summary>
        internal UInt32 NodeType;
        /// <summary>
        /// Win32 - [Char Array]*260,[MAX_SCOPE_ID_LEN + 4(blank)]
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_SCOPE_ID_LEN + 4)]
        internal Byte[] ScopeId;
        /// <summary>
        /// Win32 - 0 or 1
        /// </summary>
        internal UInt32 EnableRouting;
        /// <summary>
        /// Win32 - 0 or 1
        /// </summary>
        internal UInt32 EnableProxy;
        /// <summary>
        /// Win32 - 0 or 1
        /// </summary>
        internal UInt32 EnableDns;
    }

    public struct CEVolumeInfo
    {
        public uint cbSize;
        public uint dwAttributes;
        public uint dwFlags;
        public uint dwBlockSize;    // Requires CE_VOLUME_FLAG_TRANSACT_WRITE to be set
        /// <summary>
        /// ByValTStr reserves room for the terminator, so each name holds at most 31 characters,
        /// and longer strings are cut when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szStoreName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPartitionName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DevMgrDeviceInformationStructure
    {
        /// <summary>
        /// Set to the structure size before the call. The four inline strings make up most of it.
        /// </summary>
        public UInt32 dwSize;
        public IntPtr hDevice;
        public IntPtr hParentDevice;
        /// <summary>
        /// Six characters including the terminator leave five, exactly the length of a name such as
        /// "COM1:".
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string szLegacyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDeviceKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szBusName;
    }

    [Flags]
    public enum CEVolumeInfoAttributes : int
    {
        CE_VOLUME_ATTRIBUTE_READONLY = 0x0001,
        CE_VOLUME_ATTRIBUTE_HIDDEN = 0x0002,
        CE_VOLUME_ATTRIBUTE_REMOVABLE = 0x0004,
        CE_VOLUME_ATTRIBUTE_SYSTEM = 0x0008,
        CE_VOLUME_ATTRIBUTE_BOOT = 0x0010
    }

    [Flags]
    public enum CEVolumeInfoFlags : int
    {
        CE_VOLUME_TRANSACTION_SAFE = 0x00000001,
        CE_VOLUME_FLAG_TRANSACT_WRITE = 0x00000002,

        CE_VOLUME_FLAG_WFSC_SUPPORTED = 0x00000004,
        CE_VOLUME_FLAG_LOCKFILE_SUPPORTED = 0x00000008,
        CE_VOLUME_FLAG_NETWORK = 0x00000010,
        CE_VOLUME_FLAG_STORE = 0x00000020,
        CE_VOLUME_FLAG_RAMFS = 0x00000040,
        CE_VOLUME_FLAG_FILE_SECURITY_SUPPORTED = 0x00000080,
        CE_VOLUME_FLAG_64BIT_FILES_SUPPORTED = 0x00000100
    }

    public enum CEVolumeInfoLevel : int
    {
        CeVolumeInfoLevelStandard = 0
    }
}
