namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// One configurable card format: its length in bits (0 for an unused slot, at most 64) and
    /// where its facility, issue and code fields sit.
    /// </summary>
    public class CardFormatMaskConfig
    {
        public CardFormatMaskConfig()
        {
            Designators = new CardFormatDesignators();
            Facility = new CardFormatFieldConfig();
            Issue = new CardFormatFieldConfig();
            Code = new CardFormatFieldConfig();
        }

        public int NumberOfWiegandBits { get; set; }

        public CardFormatDesignators Designators { get; set; }

        public CardFormatFieldConfig Facility { get; set; }

        public CardFormatFieldConfig Issue { get; set; }

        public CardFormatFieldConfig Code { get; set; }
    }
}
