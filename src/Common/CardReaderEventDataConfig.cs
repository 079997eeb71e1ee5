namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// A decoded card granted while the controller was offline, for the card reader event alarm.
    /// The time is UTC; DayOfWeek runs from 0 (Sunday) to 6.
    /// </summary>
    public class CardReaderEventDataConfig
    {
        public CardReaderPortType ReaderNumber { get; set; }

        public byte[] Code { get; set; }

        public byte[] Issue { get; set; }

        public byte[] Facility { get; set; }

        public byte Hour { get; set; }

        public byte Minute { get; set; }

        public byte Second { get; set; }

        public byte DayOfWeek { get; set; }
    }
}
