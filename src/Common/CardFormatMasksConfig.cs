namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The code masks of the four configurable formats of a reader, as the controller's set code
    /// masks command hands them over. A null entry leaves that format's mask as it is.
    /// </summary>
    public class CardFormatMasksConfig
    {
        public const int NumberOfFormats = 4;

        public CardFormatMasksConfig()
        {
            Masks = new CardFormatMaskConfig[NumberOfFormats];
        }

        public CardFormatMaskConfig[] Masks { get; set; }
    }
}
