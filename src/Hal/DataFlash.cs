using System;
using System.Threading;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The AT45DB serial data flash on SPI1. Addressed by page and offset in the page, or by byte
    /// address (page = address / page size). The chip is told by the density code of its status
    /// register, which gives the page size. A transfer that fails, or a write that does not read
    /// back, is tried up to three times before false is returned.
    /// </summary>
    public class DataFlash : IDataFlash
    {
        private const byte StatusRead = 0xD7;
        private const byte MainMemoryPageRead = 0xD2;
        private const byte PageProgramThroughBuffer1 = 0x82;
        private const byte StatusReady = 0x80;
        private const int Tries = 3;

        private static DataFlash instance;
        private static readonly object sync = new object();

        /// <summary>
        /// The data flash shared by the program.
        /// </summary>
        public static DataFlash Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DataFlash();
                }
                return instance;
            }
        }

        public DataFlash()
        {
        }

        /// <summary>
        /// Page size in bytes and number of offset bits in a page address, from the density code
        /// of the status register; read once, with the same tries as a transfer.
        /// </summary>
        private static int pageSize;
        private static int offsetBits;

        private static bool geometry()
        {
            for (int tries = 0; pageSize == 0 && tries < Tries; tries++)
            {
                byte[] status = new byte[2] { StatusRead, 0 };
                if (!Spi.CommunicateWithDevice(SpiDevice.DataFlash, status, status))
                {
                    continue;
                }
                switch ((DataFlashChip)(status[1] & 0x3C))
                {
                    case DataFlashChip.AT45DB081:
                        offsetBits = 9;
                        pageSize = 264;
                        break;
                    case DataFlashChip.AT45DB161:
                    case DataFlashChip.AT45DB321:
                        offsetBits = 10;
                        pageSize = 528;
                        break;
                    case DataFlashChip.AT45DB642:
                    case DataFlashChip.AT45DB128:
                        offsetBits = 11;
                        pageSize = 1056;
                        break;
                    default:
                        Logger.LogCriticalMessage(LoggerClassPrefixes.Hal, () => "Data flash chip not recognised.");
                        return false;
                }
            }
            return pageSize != 0;
        }

        private static void address(byte[] command, byte opcode, int page, int offset)
        {
            int value = (page << offsetBits) | offset;
            command[0] = opcode;
            command[1] = (byte)(value >> 16);
            command[2] = (byte)(value >> 8);
            command[3] = (byte)value;
        }

        /// <summary>
        /// Reads buffer.Length bytes from a page and the following pages.
        /// </summary>
        public bool ReadData(int page, int start, byte[] buffer)
        {
            lock (sync)
            {
                for (int tries = 0; tries < Tries; tries++)
                {
                    if (transfer(page, start, buffer, false))
                    {
                        return true;
                    }
                }
                Logger.LogErrorMessage(LoggerClassPrefixes.Hal, () => string.Format("Data flash read of page {0} failed.", page));
                return false;
            }
        }

        /// <summary>
        /// Reads length bytes from a page and the following pages; null when the read fails.
        /// </summary>
        public byte[] ReadData(int page, int start, int length)
        {
            byte[] buffer = new byte[length];
            return ReadData(page, start, buffer) ? buffer : null;
        }

        /// <summary>
        /// Writes data to a page and the following pages and reads it back.
        /// </summary>
        public bool WriteAndVerifyData(int page, int start, byte[] data)
        {
            lock (sync)
            {
                byte[] check = new byte[data.Length];
                for (int tries = 0; tries < Tries; tries++)
                {
                    if (transfer(page, start, data, true) && transfer(page, start, check, false) &&
                        check.AsSpan().SequenceEqual(data))
                    {
                        return true;
                    }
                }
                Logger.LogErrorMessage(LoggerClassPrefixes.Hal, () => string.Format("Data flash write of page {0} failed.", page));
                return false;
            }
        }

        /// <summary>
        /// Reads buffer.Length bytes from a byte address.
        /// </summary>
        public bool ReadData(int address, byte[] buffer)
        {
            if (!geometry())
            {
                return false;
            }
            return ReadData(address / pageSize, address % pageSize, buffer);
        }

        /// <summary>
        /// Writes data at a byte address (and reads it back).
        /// </summary>
        public bool WriteData(int address, byte[] data)
        {
            if (!geometry())
            {
                return false;
            }
            return WriteAndVerifyData(address / pageSize, address % pageSize, data);
        }

        /// <summary>
        /// One pass over the pages the data covers: a page read, or a program through buffer 1
        /// followed by waiting for the chip to be ready.
        /// </summary>
        private static bool transfer(int page, int start, byte[] data, bool write)
        {
            if (!geometry())
            {
                return false;
            }
            page += start / pageSize;
            int offset = start % pageSize;
            int done = 0;
            while (done < data.Length)
            {
                int count = Math.Min(pageSize - offset, data.Length - done);
                int header = write ? 4 : 8;
                byte[] frame = new byte[header + count];
                address(frame, write ? PageProgramThroughBuffer1 : MainMemoryPageRead, page, offset);
                if (write)
                {
                    Buffer.BlockCopy(data, done, frame, header, count);
                }
                if (!Spi.CommunicateWithDevice(SpiDevice.DataFlash, frame, write ? null : frame))
                {
                    return false;
                }
                if (write)
                {
                    if (!waitReady())
                    {
                        return false;
                    }
                }
                else
                {
                    Buffer.BlockCopy(frame, header, data, done, count);
                }
                done += count;
                page++;
                offset = 0;
            }
            return true;
        }

        private static bool waitReady()
        {
            // A page program takes at most about 35 ms.
            for (int polls = 0; polls < 50; polls++)
            {
                byte[] status = new byte[2] { StatusRead, 0 };
                if (!Spi.CommunicateWithDevice(SpiDevice.DataFlash, status, status))
                {
                    return false;
                }
                if ((status[1] & StatusReady) != 0)
                {
                    return true;
                }
                Thread.Sleep(1);
            }
            return false;
        }
    }
}
