using System;
using System.Runtime.InteropServices;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The board's I2C bus, through the I2C driver (I2C1:). A transfer names the device, the
    /// register (or memory) address to start at and how many bytes that address takes (0 for a
    /// device read without an address); the data length is the buffer's.
    /// </summary>
    public static class I2c
    {
        private const int IOCTL_I2C_READ = 0x00222440;
        private const int IOCTL_I2C_WRITE = 0x00222444;

        private static IntPtr driverHandle = initialize();

        private static IntPtr initialize()
        {
            IntPtr handle = NativeMethods.CreateFile("I2C1:", FileAccess.GenericRead | FileAccess.GenericWrite,
                                                     FileShare.Read | FileShare.Write, IntPtr.Zero,
                                                     CreationDisposition.OpenExisting, FileAttribute.Normal, IntPtr.Zero);
            if (handle.ToInt32() == -1)
            {
                Logger.LogCriticalMessage(LoggerClassPrefixes.Hal, () => "I2C driver (I2C1:) failed to open!");
            }
            return handle;
        }

        /// <summary>
        /// Reads data.Length bytes from the device, starting at registerAddress.
        /// </summary>
        public static bool ReadFromDevice(int deviceAddress, uint registerAddress, int registerAddressLength, byte[] data)
        {
            I2cReadStructure request = new I2cReadStructure
            {
                deviceAddress = (uint)deviceAddress,
                registerAddress = registerAddress,
                registerAddressLength = (uint)registerAddressLength
            };
            return NativeMethods.DeviceIoControl(driverHandle, IOCTL_I2C_READ, ref request, Marshal.SizeOf(typeof(I2cReadStructure)),
                data, data.Length, IntPtr.Zero, IntPtr.Zero) != 0;
        }

        /// <summary>
        /// Writes data to the device, starting at registerAddress. The driver takes the three words
        /// of I2cReadStructure followed by the data.
        /// </summary>
        public static bool WriteToDevice(int deviceAddress, uint registerAddress, int registerAddressLength, byte[] data)
        {
            byte[] request = new byte[12 + data.Length];
            Buffer.BlockCopy(BitConverter.GetBytes((uint)deviceAddress), 0, request, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(registerAddress), 0, request, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((uint)registerAddressLength), 0, request, 8, 4);
            Buffer.BlockCopy(data, 0, request, 12, data.Length);
            return NativeMethods.DeviceIoControl(driverHandle, IOCTL_I2C_WRITE, request, request.Length,
                IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) != 0;
        }
    }
}
