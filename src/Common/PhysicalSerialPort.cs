namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The serial ports a star coupler card in expansion slot 0 or 1 brings out.
    /// </summary>
    public enum PhysicalSerialPort
    {
        EXPANSION_0,
        EXPANSION_1
    }
}
