namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Parity configuration of a card format: whether the data is inverted and/or bit-reversed
    /// before decoding, and three parity checks.
    /// </summary>
    public class CardFormatParityConfig
    {
        public const int NumberOfMasks = 3;

        public CardFormatParityConfig()
        {
            Mask = new CardFormatParityMask[NumberOfMasks];
            for (int index = 0; index < NumberOfMasks; index++)
            {
                Mask[index] = new CardFormatParityMask();
            }
        }

        public bool Invert { get; set; }

        public bool Reverse { get; set; }

        public CardFormatParityMask[] Mask { get; set; }
    }
}
