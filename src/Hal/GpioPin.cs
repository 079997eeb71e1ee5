using System;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The 32 pins of a GPIO port as bits: pin n is bit n (1u &lt;&lt; n).
    /// </summary>
    [Flags]
    public enum GpioPin : uint
    {
        None = 0
    }
}
