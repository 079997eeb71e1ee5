using System;

namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The state of the board's power supply as the hardware layer reads it. Reset is all well;
    /// the AC bits (Invalid, NoPower, StrobeFault), the battery bits (BatteryLowVoltage,
    /// BatteryDetected) and ChargerFail are debounced separately.
    /// </summary>
    [Flags]
    public enum PowerSupplyStatus
    {
        Reset = 0x00,
        Invalid = 0x01,
        NoPower = 0x02,
        StrobeFault = 0x04,
        BatteryLowVoltage = 0x08,
        BatteryDetected = 0x10,
        ChargerFail = 0x20
    }
}
