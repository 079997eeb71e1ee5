/*
 * Lays out the degraded memory's card pages: six fixed slots per page, each packing one card into
 * 43 bytes. Serialize writes all six slots after the shared header and seals the page; Deserialize
 * checks the frame first and then reads every slot back. Six slots fill the 258-byte data area
 * exactly, at bytes 4 to 261, ahead of the CRC in bytes 262 and 263.
 */
using System;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// One card slot of a card page: 43 bytes, a valid flag, the length in bits (2 bytes), the 32
    /// card bytes and LastUsed in ticks (8 bytes).
    /// </summary>
    public class DegradedMemoryCardSlot
    {
        public const int SlotLength = 43;

        private byte[] cardData = new byte[CardReaderUtilityFunctions.CardDataLength];
        private int cardBits;

        /// <summary>
        /// A slot is valid once card data and a length of 1 to 256 bits are written into it.
        /// </summary>
        public bool IsValidCard { get; private set; }

        public byte[] CardData
        {
            get
            {
                return cardData;
            }
            set
            {
                // Longer input is cut at 32 bytes and shorter input is zero-padded; the slot keeps
                // its own copy.
                cardData = new byte[CardReaderUtilityFunctions.CardDataLength];
                if (value != null)
                {
                    Array.Copy(value, cardData, Math.Min(value.Length, cardData.Length));
                }
                IsValidCard = cardBits > 0;
            }
        }

        public int CardBits
        {
            get
            {
                return cardBits;
            }
            set
            {
                cardBits = value;
                // Example: 26 makes the slot valid, while 0 or 300 make it invalid; the length is
                // stored either way.
                IsValidCard = value > 0 && value <= CardReaderUtilityFunctions.CardDataLength * 8;
            }
        }

        public DateTime LastUsed { get; set; }

        public void Invalidate()
        {
            IsValidCard = false;
            cardBits = 0;
            cardData = new byte[CardReaderUtilityFunctions.CardDataLength];
            LastUsed = DateTime.MinValue;
        }

        /// <summary>
        /// Slot offsets: 0 is the valid flag, 1 and 2 the length with the high byte first, 3 to 34
        /// the card bytes, and 35 to 42 the ticks in BitConverter's byte order. Invalid slots are
        /// written too, so each slot keeps its place.
        /// </summary>
        internal void Write(byte[] page, int offset)
        {
            page[offset] = (byte)(IsValidCard ? 1 : 0);
            page[offset + 1] = (byte)(cardBits >> 8);
            page[offset + 2] = (byte)cardBits;
            Array.Copy(cardData, 0, page, offset + 3, cardData.Length);
            Array.Copy(BitConverter.GetBytes(LastUsed.Ticks), 0, page, offset + 35, 8);
        }

        internal void Read(byte[] page, int offset)
        {
            // Clearing first leaves a slot whose flag is not 1 blank, instead of holding the card
            // it had before.
            Invalidate();
            if (page[offset] == 1)
            {
                byte[] data = new byte[CardReaderUtilityFunctions.CardDataLength];
                Array.Copy(page, offset + 3, data, 0, data.Length);
                // The length is set before the data, because the CardData setter decides validity
                // from the length.
                CardBits = (page[offset + 1] << 8) | page[offset + 2];
                CardData = data;
                LastUsed = new DateTime(BitConverter.ToInt64(page, offset + 35));
            }
        }
    }

    /// <summary>
    /// A card page: six card slots.
    /// </summary>
    public class DegradedMemoryCardsRecord : IDegradedMemoryRecord
    {
        private const byte Kind = 3;
        public const int SlotsPerPage = 6;

        public DegradedMemoryCardsRecord()
        {
            Cards = new DegradedMemoryCardSlot[SlotsPerPage];
            for (int index = 0; index < SlotsPerPage; index++)
            {
                Cards[index] = new DegradedMemoryCardSlot();
            }
        }

        public DegradedMemoryCardSlot[] Cards { get; private set; }

        public void Clear()
        {
            foreach (DegradedMemoryCardSlot slot in Cards)
            {
                slot.Invalidate();
            }
        }

        public byte[] Serialize()
        {
            byte[] page = DegradedMemoryPage.NewPage(Kind);
            for (int index = 0; index < SlotsPerPage; index++)
            {
                Cards[index].Write(page, DegradedMemoryPage.HeaderLength + index * DegradedMemoryCardSlot.SlotLength);
            }
            DegradedMemoryPage.Seal(page);
            return page;
        }

        public bool Deserialize(byte[] pageData)
        {
            // On a bad page the method returns false and the slots keep what they held.
            if (!DegradedMemoryPage.IsValid(pageData, Kind))
            {
                return false;
            }
            for (int index = 0; index < SlotsPerPage; index++)
            {
                Cards[index].Read(pageData, DegradedMemoryPage.HeaderLength + index * DegradedMemoryCardSlot.SlotLength);
            }
            return true;
        }

        public byte[] InitialPageData
        {
            get
            {
                // The sealed page of six blank slots that a new record produces.
                return new DegradedMemoryCardsRecord().Serialize();
            }
        }
    }
}
