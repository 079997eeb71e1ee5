namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The board's 8-bit I2C port expanders (PCA9554 register map: 0 input port, 1 output port,
    /// 2 polarity, 3 configuration with 1 = input). Output changes read, change and write back
    /// the output register, so the other pins keep their state.
    /// </summary>
    public static class IOExpander
    {
        private const uint InputPortRegister = 0;
        private const uint OutputPortRegister = 1;
        private const uint ConfigurationRegister = 3;

        private static readonly object sync = new object();

        /// <summary>
        /// Makes the given pins inputs; the others stay as they are.
        /// </summary>
        public static bool ConfigureInputs(IOExpanderDevice device, IOExpanderPin pins)
        {
            return modify(device, ConfigurationRegister, (byte)pins, 0xFF);
        }

        /// <summary>
        /// Turns the given output pins on.
        /// </summary>
        public static bool ActivateOutputs(IOExpanderDevice device, IOExpanderPin pins)
        {
            return modify(device, OutputPortRegister, (byte)pins, 0xFF);
        }

        /// <summary>
        /// Turns the given output pins off.
        /// </summary>
        public static bool DeactivateOutputs(IOExpanderDevice device, IOExpanderPin pins)
        {
            return modify(device, OutputPortRegister, 0, (byte)~pins);
        }

        /// <summary>
        /// Reads the levels of the expander's pins; None when the read fails.
        /// </summary>
        public static bool GetPinStatus(IOExpanderDevice device, out IOExpanderPin pins)
        {
            byte[] value = new byte[1];
            bool result = I2c.ReadFromDevice((int)device, InputPortRegister, 1, value);
            pins = result ? (IOExpanderPin)value[0] : IOExpanderPin.None;
            return result;
        }

        private static bool modify(IOExpanderDevice device, uint register, byte set, byte keep)
        {
            lock (sync)
            {
                byte[] value = new byte[1];
                if (!I2c.ReadFromDevice((int)device, register, 1, value))
                {
                    return false;
                }
                value[0] = (byte)((value[0] & keep) | set);
                return I2c.WriteToDevice((int)device, register, 1, value);
            }
        }
    }
}
