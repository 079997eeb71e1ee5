using System;
using System.Runtime.InteropServices;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The processor's GPIO pins, through the GPIO driver (GIO1:). Pin operations are port
    /// operations on the pin's bit. Each call returns false when the driver refuses it.
    /// </summary>
    public static class Gpio
    {
        private const int IOCTL_GPIO_CONFIGURE_PIN = 0x00222400;
        private const int IOCTL_GPIO_SET_OUTPUTS = 0x00222404;
        private const int IOCTL_GPIO_CLEAR_OUTPUTS = 0x00222408;
        private const int IOCTL_GPIO_GET_INPUTS = 0x0022240C;

        /// <summary>
        /// Opened when the class is first used, like the other drivers of the HAL.
        /// </summary>
        private static IntPtr driverHandle = initialize();

        private static IntPtr initialize()
        {
            IntPtr handle = NativeMethods.CreateFile("GIO1:", FileAccess.GenericRead | FileAccess.GenericWrite,
                                                     FileShare.Read | FileShare.Write, IntPtr.Zero,
                                                     CreationDisposition.OpenExisting, FileAttribute.Normal, IntPtr.Zero);
            if (handle.ToInt32() == -1)
            {
                Logger.LogCriticalMessage(LoggerClassPrefixes.Hal, () => "GPIO driver (GIO1:) failed to open!");
            }
            return handle;
        }

        /// <summary>
        /// Configures a pin as a GPIO: as an output or input, open drain, with or without its
        /// pull-up.
        /// </summary>
        public static bool ConfigurePin(GpioPort port, int pin, bool outputEnable, bool multiDriveEnable, bool pullUpEnable)
        {
            GpioConfigureStructure configuration = new GpioConfigureStructure
            {
                port = (uint)port,
                pin = (uint)pin,
                outputEnable = outputEnable ? 1u : 0u,
                multiDriveEnable = multiDriveEnable ? 1u : 0u,
                pullUpEnable = pullUpEnable ? 1u : 0u,
                peripheralSelect = 0,
                pioEnable = 1
            };
            return NativeMethods.DeviceIoControl(driverHandle, IOCTL_GPIO_CONFIGURE_PIN, ref configuration,
                Marshal.SizeOf(typeof(GpioConfigureStructure)), IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) != 0;
        }

        /// <summary>
        /// Drives a pin high.
        /// </summary>
        public static bool SetOutput(GpioPort port, int pin)
        {
            return portRequest(IOCTL_GPIO_SET_OUTPUTS, port, 1u << pin);
        }

        /// <summary>
        /// Drives a pin low.
        /// </summary>
        public static bool ClearOutput(GpioPort port, int pin)
        {
            return portRequest(IOCTL_GPIO_CLEAR_OUTPUTS, port, 1u << pin);
        }

        /// <summary>
        /// Drives high every pin whose bit is set in mask, in one write.
        /// </summary>
        public static bool SetPortOutputs(GpioPort port, int mask)
        {
            return portRequest(IOCTL_GPIO_SET_OUTPUTS, port, (uint)mask);
        }

        /// <summary>
        /// Drives low every pin whose bit is set in mask, in one write.
        /// </summary>
        public static bool ClearPortOutputs(GpioPort port, int mask)
        {
            return portRequest(IOCTL_GPIO_CLEAR_OUTPUTS, port, (uint)mask);
        }

        /// <summary>
        /// Reads the level of one pin; false when the read fails.
        /// </summary>
        public static bool GetInput(GpioPort port, int pin, out bool value)
        {
            GpioPin pins;
            bool result = GetPortInputs(port, out pins);
            value = ((uint)pins & (1u << pin)) != 0;
            return result;
        }

        /// <summary>
        /// Reads the levels of all the pins of a port; None when the read fails.
        /// </summary>
        public static bool GetPortInputs(GpioPort port, out GpioPin pins)
        {
            GpioPortStructure request = new GpioPortStructure { port = (uint)port, value = 0 };
            bool result = NativeMethods.DeviceIoControl(driverHandle, IOCTL_GPIO_GET_INPUTS, ref request,
                Marshal.SizeOf(typeof(GpioPortStructure)), IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) != 0;
            pins = result ? (GpioPin)request.value : GpioPin.None;
            return result;
        }

        private static bool portRequest(int code, GpioPort port, uint mask)
        {
            GpioPortStructure request = new GpioPortStructure { port = (uint)port, value = mask };
            return NativeMethods.DeviceIoControl(driverHandle, (uint)code, ref request,
                Marshal.SizeOf(typeof(GpioPortStructure)), IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) != 0;
        }
    }
}
