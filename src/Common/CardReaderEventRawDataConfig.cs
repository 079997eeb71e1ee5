namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// A raw card (at most 32 bytes, 1 to 255 bits) used while the controller was offline, for
    /// the raw card reader event alarm. The time is UTC; DayOfWeek runs from 0 (Sunday) to 6.
    /// </summary>
    public class CardReaderEventRawDataConfig
    {
        public CardReaderPortType ReaderNumber { get; set; }

        public byte[] CardData { get; set; }

        public int CardLength { get; set; }

        public byte Hour { get; set; }

        public byte Minute { get; set; }

        public byte Second { get; set; }

        public byte DayOfWeek { get; set; }

        public bool AccessDenied { get; set; }
    }
}
