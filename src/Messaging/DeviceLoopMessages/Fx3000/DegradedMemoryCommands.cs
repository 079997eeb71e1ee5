namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx3000
{
    // The degraded-memory commands name cards as the controller keys them: code (5 bytes),
    // facility (2 bytes), issue (1 byte), 8 bytes in all.
    using System;
    using Solrovia.Peripheral.CardReader;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// Reads the action flags and the cards of a degraded-memory command: flags (bit 0 master
    /// card store, 1 add code, 2 modify facility, 3 card range), the first card, and when
    /// card range is set the second card (the end of the range).
    /// </summary>
    static class DegradedMemoryData
    {
        public const int CardLength = 8;

        public static ReaderDegradedMemoryConfig Read(byte[] data)
        {
            if (data.Length < 1 + CardLength)
            {
                return null;
            }

            int flags = data[0];
            ReaderDegradedMemoryConfig config = new ReaderDegradedMemoryConfig
            {
                MasterCardStore = (flags & 0x01) != 0,
                AddCode = (flags & 0x02) != 0,
                ModifyFacility = (flags & 0x04) != 0,
                CardRange = (flags & 0x08) != 0,
                FirstCard = card(data, 1)
            };

            if (config.CardRange)
            {
                if (data.Length < 1 + 2 * CardLength)
                {
                    return null;
                }

                config.SecondCard = card(data, 1 + CardLength);
            }

            return config;
        }

        /// <summary>The first card's 8 bytes as sent; empty when absent.</summary>
        public static byte[] FirstCardRaw(byte[] data)
        {
            byte[] raw = new byte[data.Length < 1 + CardLength ? 0 : CardLength];
            Buffer.BlockCopy(data, 1, raw, 0, raw.Length);
            return raw;
        }

        static ReaderDegradedCardRecord card(byte[] data, int at)
        {
            ReaderDegradedCardRecord record = new ReaderDegradedCardRecord();
            record.Code = slice(data, at, 5);
            record.Facility = slice(data, at + 5, 2);
            record.Issue = slice(data, at + 7, 1);
            return record;
        }

        static byte[] slice(byte[] data, int at, int count)
        {
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(data, at, bytes, 0, count);
            return bytes;
        }
    }

    /// <summary>
    /// Changes a reader's degraded memory. Data: the reader port, then the degraded-memory data
    /// (flags, first card, second card for a range).
    /// </summary>
    public class CardReaderModifyDegradedMemoryCommand : DeviceLoopMessageBase
    {
        public CardReaderModifyDegradedMemoryCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when the data are too short.</summary>
        public bool GetConfiguration(out CardReaderPortType readerPort, out ReaderDegradedMemoryConfig config)
        {
            readerPort = Length > 0 ? (CardReaderPortType)ByteAt(0) : CardReaderPortType.Unknown;
            config = DegradedMemoryData.Read(BytesFrom(1));
            return config != null;
        }

        public byte[] FirstCardRaw
        {
            get { return DegradedMemoryData.FirstCardRaw(BytesFrom(1)); }
        }
    }

    /// <summary>
    /// Changes the degraded memory of every device. Data: the degraded-memory data (flags,
    /// first card, second card for a range).
    /// </summary>
    public class CardReaderModifyDegradedMemoryBroadcastCommand : DeviceLoopMessageBase
    {
        public CardReaderModifyDegradedMemoryBroadcastCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when the data are too short.</summary>
        public bool GetConfiguration(out ReaderDegradedMemoryConfig config)
        {
            config = DegradedMemoryData.Read(BytesFrom(0));
            return config != null;
        }

        public byte[] FirstCardRaw
        {
            get { return DegradedMemoryData.FirstCardRaw(BytesFrom(0)); }
        }
    }

    /// <summary>
    /// Deletes a raw card from the degraded memory of every device. Data: the card's length in
    /// bits, then its bytes (at most 32, first bit in the most significant bit of the first).
    /// </summary>
    public class CardReaderDeleteRawCardBroadcastCommand : DeviceLoopMessageBase
    {
        public CardReaderDeleteRawCardBroadcastCommand(byte[] frame) : base(frame)
        {
        }

        public int CardBitLength
        {
            get { return ByteAt(0); }
        }

        public byte[] CardNumber
        {
            get
            {
                byte[] card = BytesFrom(1);
                if (card.Length > CardReaderUtilityFunctions.CardDataLength)
                {
                    Array.Resize(ref card, CardReaderUtilityFunctions.CardDataLength);
                }

                return card;
            }
        }
    }
}
