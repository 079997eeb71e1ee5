namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The board's 8-bit I2C port expanders; the value is the chip's I2C address, as the names
    /// IOExpander37 and IOExpander39 give it.
    /// </summary>
    public enum IOExpanderDevice
    {
        IOExpander37 = 0x37,
        Solrovia8454 = 0x38,
        IOExpander39 = 0x39
    }
}
