using System;
using System.Runtime.InteropServices;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The board's analogue converters, read through the SPI2 bus driver.
    /// </summary>
    public static class Adc
    {
        private const int IOCTL_ADC_READ = 0x001B2008;

        /// <summary>
        /// Reads one channel: the raw 10-bit count (0-1023 over 0-3.3 V), or -1 when the read
        /// fails.
        /// </summary>
        public static int PerformAdcRead(AdcDevice device, int channel)
        {
            AdcReadStructure request = new AdcReadStructure { device = (uint)device, channel = (uint)channel };
            if (NativeMethods.DeviceIoControl(Spi.DriverHandleAdc, IOCTL_ADC_READ, ref request,
                    Marshal.SizeOf(typeof(AdcReadStructure)), IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
            {
                return -1;
            }
            return (int)request.value;
        }
    }
}
