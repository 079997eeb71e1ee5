namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The reader type the controller sets in its reader initialization. ReaderIsNotSet (0) means
    /// no reader; ReaderNotConfigured is the configurable multi-format mode.
    /// </summary>
    public enum CardReaderType
    {
        ReaderIsNotSet = 0,
        SigmaReaderFormat105,
        ProximityReaderFormat052,
        ProximityReaderFormat064,
        ProximityReaderFormat066,
        ReaderNotConfigured,
        CoreSystemsReader,
        IProxReaderSamsungManFamily,
        MagStripeReader,
        OmniProxReaderSamsungFamily,
        ProximityReaderFormat035,
        ProximityReaderFormat048,
        ProximityReaderFormat056
    }
}
