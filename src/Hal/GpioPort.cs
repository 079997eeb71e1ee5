namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The processor's GPIO ports. Port0 is the name the RS485 serial connection uses for LocalIo
    /// (its transmit enable is pin 28): one port, two names.
    /// </summary>
    public enum GpioPort : uint
    {
        LocalIo = 0,
        Port0 = LocalIo,
        Output = 1,
        PortC = 2
    }
}
