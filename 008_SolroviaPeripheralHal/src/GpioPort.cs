namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The processor's GPIO ports. Port0 is the name part 010 uses for LocalIo (the RS485 transmit
    /// enable is pin 28 of both): one port, two names.
    /// </summary>
    public enum GpioPort : uint
    {
        LocalIo = 0,
        Port0 = LocalIo,
        Output = 1,
        PortC = 2
    }
}
