namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// One parity check of a card format: the bits of Mask (first card bit = most significant bit
    /// of Mask[0]) are summed with the card data, and the sum must be odd when OddParity is set,
    /// even otherwise.
    /// </summary>
    public class CardFormatParityMask
    {
        public const int MaskLength = 8;

        public CardFormatParityMask()
        {
            Mask = new byte[MaskLength];
        }

        public bool Enabled { get; set; }

        public byte[] Mask { get; set; }

        public bool OddParity { get; set; }
    }
}
