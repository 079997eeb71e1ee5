namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Spare output state asked for by the controller's access response.
    /// </summary>
    public enum CardReaderOutputType
    {
        Alwayson = 0,
        SetTime = 1,
        Alwaysoff = 2
    }
}
