using System;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The eight pins of a port expander as the bits of its port byte.
    /// </summary>
    [Flags]
    public enum IOExpanderPin : byte
    {
        None = 0x00,
        P0 = 0x01,
        P1 = 0x02,
        P2 = 0x04,
        P3 = 0x08,
        P4 = 0x10,
        P5 = 0x20,
        P6 = 0x40,
        P7 = 0x80
    }
}
