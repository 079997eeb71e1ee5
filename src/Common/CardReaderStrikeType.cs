namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Strike state asked for by the controller's access response.
    /// </summary>
    public enum CardReaderStrikeType
    {
        Alwayson = 0,
        SetTime = 1,
        Alwaysoff = 2
    }
}
