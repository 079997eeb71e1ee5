namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The board's analogue converters: ControllerPrimary reads the 16 input points,
    /// ControllerSecondary the power supply (channel 0 mains / Vin, channel 1 battery).
    /// </summary>
    public enum AdcDevice : uint
    {
        ControllerPrimary = 0,
        ControllerSecondary = 1
    }
}
