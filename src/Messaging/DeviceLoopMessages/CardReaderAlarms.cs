namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages
{
    // The card reader alarms. The reader port is sent as its CardReaderPortType value (0 = reader
    // 1); a card's fields (code, facility, issue) and raw data are each sent as a length byte
    // followed by the bytes.
    using System.Collections.Generic;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// Writes the parts the card reader alarms share.
    /// </summary>
    static class CardReaderAlarmData
    {
        public static void AddBytes(List<byte> data, byte[] bytes)
        {
            bytes = bytes ?? new byte[0];
            data.Add((byte)bytes.Length);
            data.AddRange(bytes);
        }

        /// <summary>
        /// Port, reader type, format, designators code, facility, issue, then code, facility
        /// and issue.
        /// </summary>
        public static List<byte> Card(CardReaderPortType readerNumber, CardReaderDataSendDataConfig config)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)readerNumber);
            data.Add((byte)config.ReaderType);
            data.Add((byte)config.Format);
            data.Add((byte)config.Designators.Code);
            data.Add((byte)config.Designators.Facility);
            data.Add((byte)config.Designators.Issue);
            AddBytes(data, config.Code);
            AddBytes(data, config.Facility);
            AddBytes(data, config.Issue);
            return data;
        }

        /// <summary>
        /// Port, reader type, number of bits, then the data.
        /// </summary>
        public static List<byte> RawCard(CardReaderPortType readerNumber, CardReaderDataSendDataRawConfig config)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)readerNumber);
            data.Add((byte)config.ReaderType);
            data.Add((byte)config.NumberOfBits);
            AddBytes(data, config.Data);
            return data;
        }
    }

    /// <summary>
    /// A card read at a reader, decoded. Data: see CardReaderAlarmData.Card.
    /// </summary>
    public class CardReaderCardDataSendAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x18;

        public CardReaderCardDataSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataConfig config)
            : base(FunctionCodeValue, CardReaderAlarmData.Card(readerNumber, config))
        {
        }
    }

    /// <summary>
    /// A card read at a reader, raw. Data: see CardReaderAlarmData.RawCard.
    /// </summary>
    public class CardReaderCardDataRawSendAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x19;

        public CardReaderCardDataRawSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataRawConfig config)
            : base(FunctionCodeValue, CardReaderAlarmData.RawCard(readerNumber, config))
        {
        }
    }

    /// <summary>
    /// A decoded card that was not authorized. Data: as CardReaderCardDataSendAlarm.
    /// </summary>
    public class CardReaderUnauthorizedCardDataSendAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x28;

        public CardReaderUnauthorizedCardDataSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataConfig config)
            : base(FunctionCodeValue, CardReaderAlarmData.Card(readerNumber, config))
        {
        }
    }

    /// <summary>
    /// A raw card that was not authorized. Data: as CardReaderCardDataRawSendAlarm.
    /// </summary>
    public class CardReaderUnauthorizedCardDataRawSendAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x29;

        public CardReaderUnauthorizedCardDataRawSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataRawConfig config)
            : base(FunctionCodeValue, CardReaderAlarmData.RawCard(readerNumber, config))
        {
        }
    }

    /// <summary>
    /// A reader's door inputs. Data: port, reader type, then the InputStatus of the door contact,
    /// egress, strike sensor and spare input.
    /// </summary>
    public class CardReaderInputChangeAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x1A;

        public CardReaderInputChangeAlarm(CardReaderPortType readerNumber, ReaderInputStatusChangeConfig config)
            : base(FunctionCodeValue, new byte[]
            {
                (byte)readerNumber, (byte)config.ReaderType, (byte)config.ContactState,
                (byte)config.EgressState, (byte)config.StrikeState, (byte)config.SpareState
            })
        {
        }
    }

    /// <summary>
    /// Keys entered at a reader's keypad. Data: port, reader type, then one byte per key.
    /// </summary>
    public class CardReaderNumberInputAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x1B;

        public CardReaderNumberInputAlarm(CardReaderPortType readerNumber, CardReaderType readerType, byte[] keys)
            : base(FunctionCodeValue, data(readerNumber, readerType, keys))
        {
        }

        static List<byte> data(CardReaderPortType readerNumber, CardReaderType readerType, byte[] keys)
        {
            List<byte> data = new List<byte> { (byte)readerNumber, (byte)readerType };
            data.AddRange(keys ?? new byte[0]);
            return data;
        }
    }

    /// <summary>
    /// A decoded card used while the controller was offline. Data: port, hour, minute, second,
    /// day of week (UTC), then code, facility and issue.
    /// </summary>
    public class CardReaderEventMessageAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x1F;

        public CardReaderEventMessageAlarm(CardReaderEventDataConfig eventData)
            : base(FunctionCodeValue, data(eventData))
        {
        }

        static List<byte> data(CardReaderEventDataConfig eventData)
        {
            List<byte> data = new List<byte>
            {
                (byte)eventData.ReaderNumber, eventData.Hour, eventData.Minute, eventData.Second, eventData.DayOfWeek
            };
            CardReaderAlarmData.AddBytes(data, eventData.Code);
            CardReaderAlarmData.AddBytes(data, eventData.Facility);
            CardReaderAlarmData.AddBytes(data, eventData.Issue);
            return data;
        }
    }

    /// <summary>
    /// A raw card used while the controller was offline. Data: port, hour, minute, second, day
    /// of week (UTC), access denied (0/1), number of bits, then the card's data.
    /// </summary>
    public class CardReaderEventMessageRawAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x20;

        public CardReaderEventMessageRawAlarm(CardReaderEventRawDataConfig eventData)
            : base(FunctionCodeValue, data(eventData))
        {
        }

        static List<byte> data(CardReaderEventRawDataConfig eventData)
        {
            List<byte> data = new List<byte>
            {
                (byte)eventData.ReaderNumber, eventData.Hour, eventData.Minute, eventData.Second, eventData.DayOfWeek
            };
            AddFlag(data, eventData.AccessDenied);
            data.Add((byte)eventData.CardLength);
            CardReaderAlarmData.AddBytes(data, eventData.CardData);
            return data;
        }
    }
}
