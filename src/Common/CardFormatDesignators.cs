namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The designators of a card format, as the controller numbers its code, facility and issue
    /// fields. A Code designator of 64 marks a raw format: all the card's data travels as code.
    /// </summary>
    public class CardFormatDesignators
    {
        public int Code { get; set; }

        public int Facility { get; set; }

        public int Issue { get; set; }

        public override bool Equals(object obj)
        {
            CardFormatDesignators other = obj as CardFormatDesignators;
            return other != null && other.Code == Code && other.Facility == Facility && other.Issue == Issue;
        }

        public override int GetHashCode()
        {
            return (Code << 16) ^ (Facility << 8) ^ Issue;
        }
    }
}
