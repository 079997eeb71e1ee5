using System;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// The frame shared by the degraded memory pages: 264 bytes, a 4-byte header (the marker
    /// 'D' 'M', the record kind and a zero), the record's data and a CRC-16 (CCITT, big-endian)
    /// over everything before it in the last two bytes. Blank (0xFF) and zeroed pages fail the
    /// check.
    /// </summary>
    internal static class DegradedMemoryPage
    {
        public const int PageSize = 264;
        public const int HeaderLength = 4;
        public const int DataLength = PageSize - HeaderLength - 2;

        public static byte[] NewPage(byte kind)
        {
            byte[] page = new byte[PageSize];
            page[0] = (byte)'D';
            page[1] = (byte)'M';
            page[2] = kind;
            return page;
        }

        public static void Seal(byte[] page)
        {
            ushort crc = crc16(page, PageSize - 2);
            page[PageSize - 2] = (byte)(crc >> 8);
            page[PageSize - 1] = (byte)crc;
        }

        public static bool IsValid(byte[] page, byte kind)
        {
            if (page == null || page.Length != PageSize ||
                page[0] != (byte)'D' || page[1] != (byte)'M' || page[2] != kind || page[3] != 0)
            {
                return false;
            }
            ushort crc = crc16(page, PageSize - 2);
            return page[PageSize - 2] == (byte)(crc >> 8) && page[PageSize - 1] == (byte)crc;
        }

        /// <summary>
        /// Writes a length byte and up to max bytes of value.
        /// </summary>
        public static int PutBytes(byte[] page, int offset, byte[] value, int max)
        {
            int length = value == null ? 0 : Math.Min(value.Length, max);
            page[offset] = (byte)length;
            if (length > 0)
            {
                Array.Copy(value, 0, page, offset + 1, length);
            }
            return offset + 1 + max;
        }

        public static byte[] GetBytes(byte[] page, int offset, int max)
        {
            byte[] value = new byte[Math.Min((int)page[offset], max)];
            Array.Copy(page, offset + 1, value, 0, value.Length);
            return value;
        }

        private static ushort crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int index = 0; index < length; index++)
            {
                crc ^= (ushort)(data[index] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
