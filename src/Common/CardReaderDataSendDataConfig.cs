namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// A decoded card for the card data alarm: the reader type, the format it matched (0 for the
    /// built-in Wiegand 26, 1 to 4 for the configurable formats), its designators and its fields.
    /// The fields are kept in the controller's widths (code 5 bytes, issue 1, facility 2): a
    /// shorter value is right-aligned into that width, so a decoded card compares equal to the
    /// same card named by the controller. Empty and longer values are kept as given. A field
    /// that is never set reads as zero.
    /// </summary>
    public class CardReaderDataSendDataConfig
    {
        public const int CodeLength = 5;
        public const int IssueLength = 1;
        public const int FacilityLength = 2;

        private byte[] code = new byte[CodeLength];
        private byte[] issue = new byte[IssueLength];
        private byte[] facility = new byte[FacilityLength];

        public CardReaderDataSendDataConfig()
        {
            Designators = new CardFormatDesignators();
        }

        public CardReaderType ReaderType { get; set; }

        public int Format { get; set; }

        public CardFormatDesignators Designators { get; set; }

        public byte[] Code
        {
            get { return code; }
            set { code = toWidth(value, CodeLength); }
        }

        public byte[] Issue
        {
            get { return issue; }
            set { issue = toWidth(value, IssueLength); }
        }

        public byte[] Facility
        {
            get { return facility; }
            set { facility = toWidth(value, FacilityLength); }
        }

        private static byte[] toWidth(byte[] value, int width)
        {
            if (value == null)
            {
                return new byte[0];
            }
            if (value.Length == 0 || value.Length >= width)
            {
                return value;
            }
            byte[] result = new byte[width];
            System.Array.Copy(value, 0, result, width - value.Length, value.Length);
            return result;
        }
    }
}
