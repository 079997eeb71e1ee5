namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The device-loop line the board is fitted for.
    /// </summary>
    public enum PcbType
    {
        RS232,
        RS485
    }
}
