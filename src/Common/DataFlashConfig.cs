/*
 * Keeps a 136-byte configuration block in one byte array and exposes network, debug, boot and
 * logging settings as properties that read and write fixed offsets in it. The boot image entries
 * are built over the same array at offsets 44, 72 and 100. A block loaded from data flash is
 * edited through the setters. Update then stamps a CRC-32 of the first 132 bytes into the last
 * four and writes the block back. GetBytes hands out the array itself.
 */
using System;
using System.Net;

namespace Solrovia.Peripheral.Common
{
    public enum BootImage
    {
        RescueImage = 0,
        ImageA = 1,
        ImageB = 2
    }

    public class DataFlashConfig
    {
        /// <summary>
        /// 132 bytes of settings followed by a 4-byte CRC at offsets 132 to 135.
        /// </summary>
        private const int dataFlashConfigSize = 136;
        private byte[] data;

        /// <summary>
        /// The block sits at the start of page 0 of the data flash, in this program's own layout.
        /// </summary>
        private const int configPage = 0;
        private const int configOffset = 0;
        private readonly IDataFlash dataFlash;

        public BootImageConfig[] BootImageConfig;        

        public DataFlashConfig()
        {
            data = new byte[dataFlashConfigSize];
            // Three entries, each given the shared buffer and its own start offset, 28 bytes
            // apart.
            BootImageConfig = new BootImageConfig[3];
            BootImageConfig[0] = new BootImageConfig(data, 44);
            BootImageConfig[1] = new BootImageConfig(data, 72);
            BootImageConfig[2] = new BootImageConfig(data, 100);
        }

        /// <summary>
        /// Reads the block from the data flash into the buffer the entries share. A failed read
        /// leaves zeros, so BootloaderVersion.Major is 0.
        /// </summary>
        public DataFlashConfig(IDataFlash dataFlash) : this()
        {
            this.dataFlash = dataFlash;
            if (dataFlash != null)
            {
                dataFlash.ReadData(configPage, configOffset, data);
            }
        }

        public FirmwareVersion BootloaderVersion
        {
            get { return new FirmwareVersion(data[0],data[1]); }
            set { data[0] = (byte)value.Major; data[1] = (byte)value.Minor; }
        }

        public IPAddress IPAddress
        {
            get { return new IPAddress(BitConverter.ToUInt32(data, 4)); }
            set { Buffer.BlockCopy(value.GetAddressBytes(), 0, data, 4, 4); }
        }

        public IPAddress SubnetMask
        {
            get { return new IPAddress(BitConverter.ToUInt32(data, 8)); }
            set { Buffer.BlockCopy(value.GetAddressBytes(), 0, data, 8, 4); }
        }

        public IPAddress DnsServer
        {
            get { return new IPAddress(BitConverter.ToUInt32(data, 12)); }
            set { Buffer.BlockCopy(value.GetAddressBytes(), 0, data, 12, 4); }
        }

        public IPAddress Gateway
        {
            get { return new IPAddress(BitConverter.ToUInt32(data, 16)); }
            set { Buffer.BlockCopy(value.GetAddressBytes(), 0, data, 16, 4); }
        }

        public bool DhcpEnabled
        {
            // Any nonzero byte reads as true; the setter stores only 0 or 1.
            get { return (data[20] != 0 ? true : false); }
            set { if (value) data[20] = 1; else data[20] = 0; }
        }

        public IPAddress DebugIPAddress
        {
            get { return new IPAddress(BitConverter.ToUInt32(data, 24)); }
            set { Buffer.BlockCopy(value.GetAddressBytes(), 0, data, 24, 4); }
        }

        public IPAddress DebugSubnetMask
        {
            get { return new IPAddress(BitConverter.ToUInt32(data, 28)); }
            set { Buffer.BlockCopy(value.GetAddressBytes(), 0, data, 28, 4); }
        }

        public bool DebugDhcpEnabled
        {
            get { return (data[32] != 0 ? true : false); }
            set { if (value) data[32] = 1; else data[32] = 0; }
        }

        public byte[] MacAddress
        {
            get
            {
                // Returns a copy, so changing the returned array leaves the block unchanged.
                byte[] b = new byte[6];
                Buffer.BlockCopy(data, 33, b, 0, 6);
                return b;
            }
            // The value must hold at least six bytes; only the first six are stored.
            set { Buffer.BlockCopy(value, 0, data, 33, 6); }
        }

        public int BootMenuDuration
        {
            get { return data[39]; }
            // Keeps only the low byte, so 300 is stored as 44 and reads back as 44.
            set { data[39] = (byte)value; }
        }

        public bool AutoDownloadImage
        {
            get { return (data[40] != 0 ? true : false); }
            set { if (value) data[40] = 1; else data[40] = 0; }
        }

        public bool WatchdogTimerEnabled
        {
            get { return (data[41] != 0 ? true : false); }
            set { if (value) data[41] = 1; else data[41] = 0; }
        }

        public BootImage8603 BootImage
        {
            get { return (BootImage8603)data[128]; }
            set { data[128] = (byte)value; }
        }

        public LoggingLevel LoggingLevel
        {
            get { return (LoggingLevel)data[129]; }
            set { data[129] = (byte)value; }
        }

        public uint Crc
        {
            // Matches computeCrc only if Update has run since the last change to the buffer.
            get { return BitConverter.ToUInt32(data, 132); }
        }

        /// <summary>
        /// Call after the last setter change and before sending GetBytes, or the stored CRC is
        /// stale. Over a data flash it also writes the block back; returns false if that fails.
        /// </summary>
        public bool Update()
        {
            uint crc = computeCrc();
            // Stored lowest byte first on any platform, e.g. 0x12345678 becomes 78, 56, 34, 12.
            data[132] = (byte)(crc & 0xFF);
            data[133] = (byte)((crc & 0xFF00) >> 8);
            data[134] = (byte)((crc & 0xFF0000) >> 16);
            data[135] = (byte)((crc & 0xFF000000) >> 24);
            // Without a data flash the CRC is only stamped into the buffer and the call reports
            // success.
            return dataFlash == null || dataFlash.WriteAndVerifyData(configPage, configOffset, data);
        }

        public uint computeCrc()
        {
            uint crc;
            uint byteCrc;

            // Stops four bytes short so the stored CRC is never part of its own checksum.
            int remaining = data.Length - 4;
            int i = 0;
            crc = 0xFFFFFFFF;
            while (remaining-- > 0)
            {
                // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, one byte at a time with
                // eight shift steps instead of a lookup table.
                byteCrc = (crc & 0xFF) ^ data[i++];
                for (int j = 0; j < 8; j++)
                {
                    if ((byteCrc & 0x00000001) != 0)
                        byteCrc = (byteCrc >> 1) ^ 0xEDB88320;
                    else
                        byteCrc >>= 1;
                }
                crc = (crc >> 8) ^ byteCrc;
            }
            return (crc ^ 0xFFFFFFFF);
        }

        public byte[] GetBytes()
        {
            // Returns the live buffer, so edits to it change this object and leave the stored CRC
            // stale until Update runs.
            return data;
        }
    }
}
