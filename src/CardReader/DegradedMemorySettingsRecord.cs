/*
 * Packs a reader's initialization settings and its four card formats into one degraded memory
 * page, and reads them back. Serialize writes the values one after another with PageWriter, and
 * Deserialize reads them with PageReader in exactly the same order, so each field's place follows
 * from the fields before it. Adding, removing or reordering a field in one method needs the same
 * change in the other, or stored pages are misread. The layout has the same size whether or not
 * there is an initialization record, so the formats always start at the same offset.
 */
using System;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// The settings page of a reader: its initialization record (a flag byte says whether there is
    /// one) and its four configurable card formats (code mask and parity). After Clear there is no
    /// initialization record and the four formats are blank, never null.
    /// </summary>
    public class DegradedMemorySettingsRecord : IDegradedMemoryRecord
    {
        private const byte Kind = 1;
        private const int NumberOfFormats = 4;

        public DegradedMemorySettingsRecord()
        {
            // Starting cleared means a new record serializes as a blank settings page.
            Clear();
        }

        public ReaderInitializationConfig ReaderInitializationRecord { get; set; }

        public AccessPointFormatConfig[] AccessPointCardFormats { get; set; }

        public void Clear()
        {
            ReaderInitializationRecord = null;
            // Each format is a new blank object, never null, so callers can fill its Mask and
            // Parity at once.
            AccessPointCardFormats = new AccessPointFormatConfig[NumberOfFormats];
            for (int index = 0; index < NumberOfFormats; index++)
            {
                AccessPointCardFormats[index] = new AccessPointFormatConfig();
            }
        }

        public byte[] InitialPageData
        {
            get
            {
                return new DegradedMemorySettingsRecord().Serialize();
            }
        }

        public byte[] Serialize()
        {
            byte[] page = DegradedMemoryPage.NewPage(Kind);
            PageWriter writer = new PageWriter(page, DegradedMemoryPage.HeaderLength);
            ReaderInitializationConfig init = ReaderInitializationRecord;
            // The flag comes first. With no record, a default record is written in its place, so
            // the initialization part keeps its 46 bytes, flag included, and the first format
            // always starts at offset 50.
            writer.Bool(init != null);
            if (init == null)
            {
                init = new ReaderInitializationConfig();
            }
            // Enums are stored as their int value in two bytes.
            writer.Int((int)init.ReaderType);
            writer.Bool(init.StrikeNegative);
            writer.Bool(init.EgressNegative);
            writer.Bool(init.ContactNegative);
            writer.Bool(init.ProcessEgressLocally);
            writer.Bool(init.KeepStrikeDuringEgress);
            writer.Bool(init.StrikeRelayNormallyClosed);
            writer.Bool(init.StoreCodeLocally);
            writer.Double(init.StrikeDuration);
            writer.Bool(init.AcceptLedFlashEnabled);
            writer.Double(init.AcceptLedFlashTime);
            writer.Int((int)init.AcceptBuzzer);
            writer.Bool(init.DeniedLedFlashEnabled);
            writer.Double(init.DeniedLedFlashTime);
            writer.Int((int)init.DeniedBuzzer);
            writer.Bool(init.InvalidLedFlashEnabled);
            writer.Double(init.InvalidLedFlashTime);
            writer.Int((int)init.InvalidBuzzer);
            writer.Int(init.KeypadNoDigitsToEnter);
            writer.Int(init.KeypadInactivityTimer);
            writer.Bool(init.KeypadSendKeyWithPin);
            // Designators go Code, Facility, Issue, while the format fields below go Facility,
            // Issue, Code; the reader follows both orders.
            writer.Designators(init.Designators);
            for (int index = 0; index < NumberOfFormats; index++)
            {
                // A null format, mask or parity is written as a blank one, so all four formats
                // take the same space.
                AccessPointFormatConfig format = AccessPointCardFormats != null && AccessPointCardFormats[index] != null ?
                    AccessPointCardFormats[index] : new AccessPointFormatConfig();
                CardFormatMaskConfig mask = format.Mask ?? new CardFormatMaskConfig();
                CardFormatParityConfig parity = format.Parity ?? new CardFormatParityConfig();
                writer.Int(mask.NumberOfWiegandBits);
                writer.Designators(mask.Designators);
                writer.Field(mask.Facility);
                writer.Field(mask.Issue);
                writer.Field(mask.Code);
                writer.Bool(parity.Invert);
                writer.Bool(parity.Reverse);
                for (int maskIndex = 0; maskIndex < CardFormatParityConfig.NumberOfMasks; maskIndex++)
                {
                    writer.Bool(parity.Mask[maskIndex].Enabled);
                    writer.Bool(parity.Mask[maskIndex].OddParity);
                    byte[] bits = parity.Mask[maskIndex].Mask ?? new byte[0];
                    // At most MaskLength bytes are copied; the rest of a shorter mask stays zero
                    // because the page starts zeroed. The offset always moves on by the full
                    // MaskLength.
                    Array.Copy(bits, 0, page, writer.Offset, Math.Min(bits.Length, CardFormatParityMask.MaskLength));
                    writer.Offset += CardFormatParityMask.MaskLength;
                }
            }
            DegradedMemoryPage.Seal(page);
            return page;
        }

        public bool Deserialize(byte[] pageData)
        {
            // An invalid page returns false and leaves both properties as they were.
            if (!DegradedMemoryPage.IsValid(pageData, Kind))
            {
                return false;
            }
            PageReader reader = new PageReader(pageData, DegradedMemoryPage.HeaderLength);
            // The initialization fields are read even when the flag is clear, to step past them;
            // the values are then dropped.
            bool hasInit = reader.Bool();
            ReaderInitializationConfig init = new ReaderInitializationConfig();
            init.ReaderType = (CardReaderType)reader.Int();
            init.StrikeNegative = reader.Bool();
            init.EgressNegative = reader.Bool();
            init.ContactNegative = reader.Bool();
            init.ProcessEgressLocally = reader.Bool();
            init.KeepStrikeDuringEgress = reader.Bool();
            init.StrikeRelayNormallyClosed = reader.Bool();
            init.StoreCodeLocally = reader.Bool();
            init.StrikeDuration = reader.Double();
            init.AcceptLedFlashEnabled = reader.Bool();
            init.AcceptLedFlashTime = reader.Double();
            init.AcceptBuzzer = (CardReaderBuzzerType)reader.Int();
            init.DeniedLedFlashEnabled = reader.Bool();
            init.DeniedLedFlashTime = reader.Double();
            init.DeniedBuzzer = (CardReaderBuzzerType)reader.Int();
            init.InvalidLedFlashEnabled = reader.Bool();
            init.InvalidLedFlashTime = reader.Double();
            init.InvalidBuzzer = (CardReaderBuzzerType)reader.Int();
            init.KeypadNoDigitsToEnter = reader.Int();
            init.KeypadInactivityTimer = reader.Int();
            init.KeypadSendKeyWithPin = reader.Bool();
            init.Designators = reader.Designators();
            ReaderInitializationRecord = hasInit ? init : null;
            AccessPointCardFormats = new AccessPointFormatConfig[NumberOfFormats];
            for (int index = 0; index < NumberOfFormats; index++)
            {
                AccessPointFormatConfig format = new AccessPointFormatConfig();
                format.Mask.NumberOfWiegandBits = reader.Int();
                format.Mask.Designators = reader.Designators();
                format.Mask.Facility = reader.Field();
                format.Mask.Issue = reader.Field();
                format.Mask.Code = reader.Field();
                format.Parity.Invert = reader.Bool();
                format.Parity.Reverse = reader.Bool();
                for (int maskIndex = 0; maskIndex < CardFormatParityConfig.NumberOfMasks; maskIndex++)
                {
                    format.Parity.Mask[maskIndex].Enabled = reader.Bool();
                    format.Parity.Mask[maskIndex].OddParity = reader.Bool();
                    byte[] mask = new byte[CardFormatParityMask.MaskLength];
                    // Exactly MaskLength bytes are read for each mask, whatever length was
                    // written.
                    Array.Copy(pageData, reader.Offset, mask, 0, mask.Length);
                    format.Parity.Mask[maskIndex].Mask = mask;
                    reader.Offset += CardFormatParityMask.MaskLength;
                }
                AccessPointCardFormats[index] = format;
            }
            return true;
        }

        /// <summary>
        /// Writes the values one after another: a bool as 1 byte, an int as 2 and a time in
        /// seconds as its milliseconds in 4.
        /// </summary>
        private class PageWriter
        {
            private readonly byte[] page;

            public PageWriter(byte[] page, int offset)
            {
                this.page = page;
                Offset = offset;
            }

            /// <summary>
            /// Settable so Serialize can copy the parity masks straight into the page and then move
            /// the offset on.
            /// </summary>
            public int Offset { get; set; }

            public void Bool(bool value)
            {
                page[Offset++] = (byte)(value ? 1 : 0);
            }

            public void Int(int value)
            {
                // Stored as a 16-bit signed value in BitConverter's byte order, so only values
                // from -32768 to 32767 read back unchanged.
                Array.Copy(BitConverter.GetBytes((short)value), 0, page, Offset, 2);
                Offset += 2;
            }

            public void Double(double value)
            {
                // Seconds become whole milliseconds: 2.5 is stored as 2500 and reads back as 2.5,
                // while 0.0004 rounds to 0.
                Array.Copy(BitConverter.GetBytes((int)Math.Round(value * 1000)), 0, page, Offset, 4);
                Offset += 4;
            }

            public void Designators(CardFormatDesignators value)
            {
                // A null value is written as defaults, so the space is still taken.
                value = value ?? new CardFormatDesignators();
                Int(value.Code);
                Int(value.Facility);
                Int(value.Issue);
            }

            public void Field(CardFormatFieldConfig value)
            {
                value = value ?? new CardFormatFieldConfig();
                // Each part takes one byte, so PageReader gives back values from 0 to 255.
                page[Offset++] = (byte)value.UnitType;
                page[Offset++] = (byte)value.Offset;
                page[Offset++] = (byte)value.Length;
            }
        }

        /// <summary>
        /// Reads what PageWriter writes.
        /// </summary>
        private class PageReader
        {
            private readonly byte[] page;

            public PageReader(byte[] page, int offset)
            {
                this.page = page;
                Offset = offset;
            }

            public int Offset { get; set; }

            public bool Bool()
            {
                // Any nonzero byte reads as true.
                return page[Offset++] != 0;
            }

            public int Int()
            {
                Offset += 2;
                return BitConverter.ToInt16(page, Offset - 2);
            }

            public double Double()
            {
                Offset += 4;
                return BitConverter.ToInt32(page, Offset - 4) / 1000.0;
            }

            public CardFormatDesignators Designators()
            {
                CardFormatDesignators value = new CardFormatDesignators();
                value.Code = Int();
                value.Facility = Int();
                value.Issue = Int();
                return value;
            }

            public CardFormatFieldConfig Field()
            {
                CardFormatFieldConfig value = new CardFormatFieldConfig();
                value.UnitType = (CardConfigFieldType)page[Offset++];
                value.Offset = page[Offset++];
                value.Length = page[Offset++];
                return value;
            }
        }
    }
}
