using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// One configurable card format of a reader: its code mask and its parity.
    /// </summary>
    public class AccessPointFormatConfig
    {
        public AccessPointFormatConfig()
        {
            Mask = new CardFormatMaskConfig();
            Parity = new CardFormatParityConfig();
        }

        public CardFormatMaskConfig Mask { get; set; }

        public CardFormatParityConfig Parity { get; set; }
    }
}
