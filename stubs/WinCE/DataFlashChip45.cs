// Stand-in for the board's AT45DB081 serial data flash on SPI1 chip select 0: the few commands the
// HAL's DataFlash sends, over Board.DataFlashBytes (4096 pages of 264 bytes); a programmed page also
// reaches the board folder's file on a run by hand (BoardFolder).
namespace Solrovia.Peripheral.Hal
{
    using System;

    internal static class DataFlashChip45
    {
        private const byte StatusRead = 0xD7;
        private const byte MainMemoryPageRead = 0xD2;
        private const byte PageProgramThroughBuffer1 = 0x82;

        /// <summary>
        /// Ready, and the AT45DB081 density code.
        /// </summary>
        private const byte Status = 0x80 | (byte)DataFlashChip.AT45DB081;

        /// <summary>
        /// One chip-select cycle: the command and its address go out, the reply comes back in the
        /// same positions. Called with Board.Sync held.
        /// </summary>
        internal static byte[] Transfer(byte[] transmit)
        {
            byte[] receive = new byte[transmit.Length];
            for (int i = 0; i < receive.Length; i++)
            {
                receive[i] = 0xFF;
            }
            if (transmit.Length == 0)
            {
                return receive;
            }
            switch (transmit[0])
            {
                case StatusRead:
                    for (int i = 1; i < receive.Length; i++)
                    {
                        receive[i] = Status;
                    }
                    break;
                case MainMemoryPageRead:
                    if (transmit.Length > 8)
                    {
                        // 3 address bytes (page << 9 | offset), 4 don't-care bytes, then the data,
                        // wrapping at the end of the page.
                        int page, offset;
                        address(transmit, out page, out offset);
                        for (int i = 8; i < receive.Length; i++)
                        {
                            receive[i] = Board.DataFlashBytes[page * Board.DataFlashPageSize + (offset + i - 8) % Board.DataFlashPageSize];
                        }
                    }
                    break;
                case PageProgramThroughBuffer1:
                    if (transmit.Length > 4)
                    {
                        int page, offset;
                        address(transmit, out page, out offset);
                        for (int i = 4; i < transmit.Length; i++)
                        {
                            Board.DataFlashBytes[page * Board.DataFlashPageSize + (offset + i - 4) % Board.DataFlashPageSize] = transmit[i];
                        }
                        BoardFolder.Store(BoardFolder.DataFlashFile, Board.DataFlashBytes, page * Board.DataFlashPageSize, Board.DataFlashPageSize);
                    }
                    break;
            }
            return receive;
        }

        private static void address(byte[] transmit, out int page, out int offset)
        {
            int value = (transmit[1] << 16) | (transmit[2] << 8) | transmit[3];
            page = (value >> 9) & 0xFFF;
            offset = Math.Min(value & 0x1FF, Board.DataFlashPageSize - 1);
        }
    }
}
