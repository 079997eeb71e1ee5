namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx5000
{
    // The reader commands name their reader first: data byte 0 is the reader port
    // (CardReaderPortType: 0 = reader 1, 1 = reader 2). Times are in seconds unless said.
    using System;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// Initializes a reader. Data (16 bytes, then an optional 3-byte configuration field):
    /// <code>
    /// 0      reader port
    /// 1      CardReaderType
    /// 2      flags: bit 0 strike negative, 1 egress negative, 2 contact negative, 3 process egress
    ///        locally, 4 keep strike during egress, 5 strike relay normally closed, 6 store code
    ///        locally, 7 send the key with the PIN
    /// 3-4    strike time, tenths of a second
    /// 5-7    accept feedback: LED flash enabled (0/1), time in tenths of a second, buzzer type
    /// 8-10   denied feedback, as accept
    /// 11-13  invalid scan feedback, as accept
    /// 14     keypad: number of PIN digits
    /// 15     keypad: inactivity time
    /// 16-18  configuration field (the configurable codes): Wiegand 26 designators code,
    ///        facility, issue
    /// </code>
    /// </summary>
    public class CardReaderInitializeCommand : DeviceLoopMessageBase
    {
        const int baseLength = 16;
        const int configFieldLength = 3;

        public CardReaderInitializeCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when the data are too short.</summary>
        public bool GetConfiguration(out CardReaderPortType readerPort, out ReaderInitializationConfig config,
            out bool configFieldWasPresent)
        {
            readerPort = CardReaderPortType.Unknown;
            config = null;
            configFieldWasPresent = false;
            if (Length < baseLength)
            {
                return false;
            }

            readerPort = (CardReaderPortType)ByteAt(0);
            int flags = ByteAt(2);
            config = new ReaderInitializationConfig
            {
                ReaderType = (CardReaderType)ByteAt(1),
                StrikeNegative = (flags & 0x01) != 0,
                EgressNegative = (flags & 0x02) != 0,
                ContactNegative = (flags & 0x04) != 0,
                ProcessEgressLocally = (flags & 0x08) != 0,
                KeepStrikeDuringEgress = (flags & 0x10) != 0,
                StrikeRelayNormallyClosed = (flags & 0x20) != 0,
                StoreCodeLocally = (flags & 0x40) != 0,
                KeypadSendKeyWithPin = (flags & 0x80) != 0,
                StrikeDuration = UInt16At(3) / 10.0,
                AcceptLedFlashEnabled = ByteAt(5) != 0,
                AcceptLedFlashTime = ByteAt(6) / 10.0,
                AcceptBuzzer = (CardReaderBuzzerType)ByteAt(7),
                DeniedLedFlashEnabled = ByteAt(8) != 0,
                DeniedLedFlashTime = ByteAt(9) / 10.0,
                DeniedBuzzer = (CardReaderBuzzerType)ByteAt(10),
                InvalidLedFlashEnabled = ByteAt(11) != 0,
                InvalidLedFlashTime = ByteAt(12) / 10.0,
                InvalidBuzzer = (CardReaderBuzzerType)ByteAt(13),
                KeypadNoDigitsToEnter = ByteAt(14),
                KeypadInactivityTimer = ByteAt(15)
            };

            if (Length >= baseLength + configFieldLength)
            {
                configFieldWasPresent = true;
                config.Designators.Code = ByteAt(16);
                config.Designators.Facility = ByteAt(17);
                config.Designators.Issue = ByteAt(18);
            }

            return true;
        }
    }

    /// <summary>
    /// The controller's answer to a card. Data (22 bytes):
    /// <code>
    /// 0      reader port
    /// 1      parts included: bit 0 strike, 1 buzzer, 2 accept LED, 3 denied LED, 4 spare output;
    ///        bit 5 keep the card in degraded memory
    /// 2-5    strike: CardReaderStrikeType, time (2 bytes), time in minutes (0/1)
    /// 6-9    buzzer: modify normal (0/1), normal type, current type, current time
    /// 10-13  accept LED: modify normal (0/1), normal type, current type, current time
    /// 14-17  denied LED, as accept LED
    /// 18-21  spare output: CardReaderOutputType, time (2 bytes), time in minutes (0/1)
    /// </code>
    /// </summary>
    public class CardReaderControllerAccessResponseCommand : DeviceLoopMessageBase
    {
        const int dataLength = 22;

        public CardReaderControllerAccessResponseCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when the data are too short.</summary>
        public bool GetConfiguration(out CardReaderPortType readerPort, out CardReaderCommandDataConfig response)
        {
            readerPort = CardReaderPortType.Unknown;
            response = null;
            if (Length < dataLength)
            {
                return false;
            }

            readerPort = (CardReaderPortType)ByteAt(0);
            int included = ByteAt(1);
            response = new CardReaderCommandDataConfig
            {
                StrikeIncluded = (included & 0x01) != 0,
                BuzzerIncluded = (included & 0x02) != 0,
                AcceptLedIncluded = (included & 0x04) != 0,
                DeniedLedIncluded = (included & 0x08) != 0,
                OutputIncluded = (included & 0x10) != 0,
                StoreCardInDegradedMemory = (included & 0x20) != 0,
                StrikeState = (CardReaderStrikeType)ByteAt(2),
                StrikeTime = UInt16At(3),
                StrikeTimeInMinutes = ByteAt(5) != 0,
                BuzzerModifyNormal = ByteAt(6) != 0,
                BuzzerModifyNormalType = (CardReaderBuzzerType)ByteAt(7),
                BuzzerCurrentType = (CardReaderBuzzerType)ByteAt(8),
                BuzzerCurrentTime = ByteAt(9),
                AcceptLedModifyNormal = ByteAt(10) != 0,
                AcceptLedModifyNormalType = (CardReaderLedType)ByteAt(11),
                AcceptLedCurrentType = (CardReaderLedType)ByteAt(12),
                AcceptLedCurrentTime = ByteAt(13),
                DeniedLedModifyNormal = ByteAt(14) != 0,
                DeniedLedModifyNormalType = (CardReaderLedType)ByteAt(15),
                DeniedLedCurrentType = (CardReaderLedType)ByteAt(16),
                DeniedLedCurrentTime = ByteAt(17),
                OutputState = (CardReaderOutputType)ByteAt(18),
                OutputTime = UInt16At(19),
                OutputTimeInMinutes = ByteAt(21) != 0
            };

            return true;
        }
    }

    /// <summary>
    /// Shows a security level at readers. Data: the readers (bit 0 = reader 1), the level.
    /// </summary>
    public class CardReaderDisplaySecurityLevelCommand : DeviceLoopMessageBase
    {
        public CardReaderDisplaySecurityLevelCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>Null when the data are too short.</summary>
        public CardReaderDisplaySecurityLevelConfig GetConfiguration()
        {
            if (Length < 2)
            {
                return null;
            }

            return new CardReaderDisplaySecurityLevelConfig { Readers = (byte)ByteAt(0), SecurityLevel = (byte)ByteAt(1) };
        }
    }

    /// <summary>
    /// Sets the code masks of a reader's configurable formats. Data: the reader port, then for
    /// each format set (11 bytes): format number (1-4), number of bits, designators code,
    /// facility, issue, then offset and length in bits of the facility, the issue and the code.
    /// Formats not named are left as they are.
    /// </summary>
    public class CardReaderSetNewCodeMaskCommand : DeviceLoopMessageBase
    {
        const int formatLength = 11;

        public CardReaderSetNewCodeMaskCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when no whole format follows the reader port, or a format number is not 1-4.</summary>
        public bool GetConfiguration(out CardReaderPortType readerPort, out CardFormatMasksConfig formatMasks)
        {
            readerPort = CardReaderPortType.Unknown;
            formatMasks = null;
            int count = (Length - 1) / formatLength;
            if (count < 1)
            {
                return false;
            }

            readerPort = (CardReaderPortType)ByteAt(0);
            formatMasks = new CardFormatMasksConfig();
            for (int i = 0; i < count; i++)
            {
                int at = 1 + i * formatLength;
                int format = ByteAt(at) - 1;
                if (format < 0 || format >= CardFormatMasksConfig.NumberOfFormats)
                {
                    formatMasks = null;
                    return false;
                }

                CardFormatMaskConfig mask = new CardFormatMaskConfig();
                mask.NumberOfWiegandBits = ByteAt(at + 1);
                mask.Designators.Code = ByteAt(at + 2);
                mask.Designators.Facility = ByteAt(at + 3);
                mask.Designators.Issue = ByteAt(at + 4);
                mask.Facility.Offset = ByteAt(at + 5);
                mask.Facility.Length = ByteAt(at + 6);
                mask.Issue.Offset = ByteAt(at + 7);
                mask.Issue.Length = ByteAt(at + 8);
                mask.Code.Offset = ByteAt(at + 9);
                mask.Code.Length = ByteAt(at + 10);
                formatMasks.Masks[format] = mask;
            }

            return true;
        }
    }

    /// <summary>
    /// Sets a format's parity checks. Data (30 bytes): the reader port, the third value the
    /// command carries (the number of data bits), flags (bit 0 invert, bit 1 reverse), then for
    /// each of the 3 checks: flags (bit 0 enabled, bit 1 odd parity) and the 8-byte mask.
    /// </summary>
    public class CardReaderSetNewParityMaskCommand : DeviceLoopMessageBase
    {
        const int maskLength = 1 + CardFormatParityMask.MaskLength;
        const int dataLength = 3 + CardFormatParityConfig.NumberOfMasks * maskLength;

        public CardReaderSetNewParityMaskCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when the data are too short.</summary>
        public bool GetConfiguration(out CardReaderPortType readerPort, out CardFormatParityConfig parity, out int numberOfDataBits)
        {
            readerPort = CardReaderPortType.Unknown;
            parity = null;
            numberOfDataBits = 0;
            if (Length < dataLength)
            {
                return false;
            }

            readerPort = (CardReaderPortType)ByteAt(0);
            numberOfDataBits = ByteAt(1);
            parity = new CardFormatParityConfig { Invert = (ByteAt(2) & 0x01) != 0, Reverse = (ByteAt(2) & 0x02) != 0 };
            for (int i = 0; i < CardFormatParityConfig.NumberOfMasks; i++)
            {
                int at = 3 + i * maskLength;
                parity.Mask[i].Enabled = (ByteAt(at) & 0x01) != 0;
                parity.Mask[i].OddParity = (ByteAt(at) & 0x02) != 0;
                Buffer.BlockCopy(Data, Offset + at + 1, parity.Mask[i].Mask, 0, CardFormatParityMask.MaskLength);
            }

            return true;
        }
    }
}
