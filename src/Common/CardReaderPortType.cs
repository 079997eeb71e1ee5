namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The card reader ports of the door. The values of Reader1 and Reader2 index the card
    /// reader manager's reader records, so they stay 0 and 1; Unknown is neither.
    /// </summary>
    public enum CardReaderPortType
    {
        Reader1 = 0,
        Reader2 = 1,
        Unknown = 0xFF
    }
}
