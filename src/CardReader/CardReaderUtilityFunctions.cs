using System;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Bit helpers for card data. Card data is a bit string: bit 0 is the first bit read, held in
    /// the most significant bit of byte 0.
    /// </summary>
    public static class CardReaderUtilityFunctions
    {
        /// <summary>
        /// Card data is kept in 32 bytes (256 bits).
        /// </summary>
        public const int CardDataLength = 32;

        private static bool getBit(byte[] data, int bit)
        {
            return (data[bit / 8] & (0x80 >> (bit % 8))) != 0;
        }

        private static void setBit(byte[] data, int bit, bool value)
        {
            if (value)
            {
                data[bit / 8] |= (byte)(0x80 >> (bit % 8));
            }
            else
            {
                data[bit / 8] &= (byte)~(0x80 >> (bit % 8));
            }
        }

        /// <summary>
        /// Inverts the first bitLength bits of data in place.
        /// </summary>
        public static void InvertData(int bitLength, byte[] data)
        {
            for (int bit = 0; bit < bitLength && bit / 8 < data.Length; bit++)
            {
                setBit(data, bit, !getBit(data, bit));
            }
        }

        /// <summary>
        /// Reverses the order of the first bitLength bits of data in place.
        /// </summary>
        public static void ReverseData(int bitLength, byte[] data)
        {
            bitLength = Math.Min(bitLength, data.Length * 8);
            for (int low = 0, high = bitLength - 1; low < high; low++, high--)
            {
                bool lowBit = getBit(data, low);
                setBit(data, low, getBit(data, high));
                setBit(data, high, lowBit);
            }
        }

        /// <summary>
        /// True when the number of set bits of data under mask, over the first bitLength bits, is
        /// even.
        /// </summary>
        public static bool CalcParity(int bitLength, byte[] data, byte[] mask)
        {
            int count = 0;
            for (int bit = 0; bit < bitLength && bit / 8 < data.Length && bit / 8 < mask.Length; bit++)
            {
                if (getBit(data, bit) && getBit(mask, bit))
                {
                    count++;
                }
            }
            return count % 2 == 0;
        }

        /// <summary>
        /// Returns the bitLength bits of data starting at bitOffset as a number, most significant
        /// byte first, in the fewest whole bytes.
        /// </summary>
        public static byte[] ExtractData(byte[] data, int bitLength, int bitOffset)
        {
            byte[] result = new byte[(bitLength + 7) / 8];
            int resultBit = result.Length * 8 - bitLength;
            for (int bit = bitOffset; bit < bitOffset + bitLength; bit++, resultBit++)
            {
                setBit(result, resultBit, bit / 8 < data.Length && getBit(data, bit));
            }
            return result;
        }

        /// <summary>
        /// The degraded memory key of a card: its length in bits (2 bytes) followed by its bits,
        /// those past the length cleared. The same bits give the same key whatever the buffer
        /// length. Null for no data or a length outside 1 to 256.
        /// </summary>
        public static byte[] ConstructCardkey(byte[] cardData, int cardLength)
        {
            if (cardData == null || cardLength <= 0 || cardLength > CardDataLength * 8)
            {
                return null;
            }
            byte[] key = new byte[2 + (cardLength + 7) / 8];
            key[0] = (byte)(cardLength >> 8);
            key[1] = (byte)cardLength;
            for (int index = 0; index < key.Length - 2 && index < cardData.Length; index++)
            {
                key[2 + index] = cardData[index];
            }
            if (cardLength % 8 != 0)
            {
                key[key.Length - 1] &= (byte)(0xFF << (8 - cardLength % 8));
            }
            return key;
        }

        /// <summary>
        /// Turns a key of ConstructCardkey back into a new 32-byte card buffer and its length in
        /// bits. A key that is not valid gives a length of 0.
        /// </summary>
        public static void ParseCardkey(byte[] key, ref byte[] cardData, ref int cardLength)
        {
            cardData = new byte[CardDataLength];
            cardLength = 0;
            if (key == null || key.Length < 3)
            {
                return;
            }
            int length = (key[0] << 8) | key[1];
            if (length <= 0 || length > CardDataLength * 8 || key.Length != 2 + (length + 7) / 8)
            {
                return;
            }
            Array.Copy(key, 2, cardData, 0, key.Length - 2);
            cardLength = length;
        }
    }
}
