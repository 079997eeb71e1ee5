// Stand-in for Windows CE's serial-port calls (coredll) on a "COMn:" handle: each is handed on to
// SerialPortStandIn, which plays the port over a TCP connection set for the run.
namespace Solrovia.Peripheral.Hal
{
    using System;

    public static partial class NativeMethods
    {
        static partial void openSerialPort(string portName, ref IntPtr handle)
        {
            SerialPortStandIn port = SerialPortStandIn.Open(portName);
            if (port != null)
            {
                handle = AddHandle(port);
            }
        }

        static partial void closeSerialPort(object target)
        {
            SerialPortStandIn port = target as SerialPortStandIn;
            if (port != null)
            {
                port.Close();
            }
        }

        private static SerialPortStandIn port(IntPtr hFile)
        {
            return GetHandle(hFile) as SerialPortStandIn;
        }

        public static int ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            SerialPortStandIn serialPort = port(hFile);
            if (serialPort == null)
            {
                return 0;
            }
            int read = serialPort.Read(lpBuffer, (int)nNumberOfBytesToRead);
            if (read < 0)
            {
                return 0;
            }
            lpNumberOfBytesRead = (uint)read;
            return 1;
        }

        public static int WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped)
        {
            lpNumberOfBytesWritten = 0;
            SerialPortStandIn serialPort = port(hFile);
            if (serialPort == null)
            {
                return 0;
            }
            int written = serialPort.Write(lpBuffer, (int)nNumberOfBytesToWrite);
            if (written < 0)
            {
                return 0;
            }
            lpNumberOfBytesWritten = (uint)written;
            return 1;
        }

        public static int SetCommTimeouts(IntPtr hFile, ref CommTimeoutsStructure lpCommTimeouts)
        {
            SerialPortStandIn serialPort = port(hFile);
            if (serialPort == null)
            {
                return 0;
            }
            serialPort.SetTimeouts(lpCommTimeouts);
            return 1;
        }

        public static int SetCommMask(IntPtr hFile, uint dwEvtMask)
        {
            SerialPortStandIn serialPort = port(hFile);
            if (serialPort == null)
            {
                return 0;
            }
            serialPort.SetMask(dwEvtMask);
            return 1;
        }

        public static int WaitCommEvent(IntPtr hFile, ref int lpEvtMask, IntPtr lpOverlapped)
        {
            SerialPortStandIn serialPort = port(hFile);
            int mask;
            if (serialPort == null || !serialPort.WaitEvent(out mask))
            {
                return 0;
            }
            lpEvtMask = mask;
            return 1;
        }

        /// <summary>
        /// IOCTL_SERIAL_GET_DCB: the port's current settings.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, ref DcbStructure lpOutBuffer,
                                          int nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped)
        {
            // The control code is never read: the overload picked by the argument types decides
            // the action, unlike Windows CE's DeviceIoControl, which acts on dwIoControlCode.
            SerialPortStandIn serialPort = port(hDevice);
            if (serialPort == null)
            {
                return 0;
            }
            lpOutBuffer = serialPort.Dcb;
            // Reports the caller's whole output size as returned; the real call reports the bytes
            // it actually wrote.
            lpBytesReturned = nOutBufferSize;
            return 1;
        }

        /// <summary>
        /// IOCTL_SERIAL_SET_DCB: new settings for the port.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref DcbStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            // As above, any control code sent with a DcbStructure input sets the settings.
            SerialPortStandIn serialPort = port(hDevice);
            if (serialPort == null)
            {
                return 0;
            }
            serialPort.Dcb = lpInBuffer;
            return 1;
        }

        /// <summary>
        /// IOCTL_SERIAL_PURGE: drops what is queued in the directions the flags name.
        /// </summary>
        public static int DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, ref SerialPurgeStructure lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
                                          int nOutBufferSize, IntPtr lpBytesReturned, IntPtr lpOverlapped)
        {
            SerialPortStandIn serialPort = port(hDevice);
            if (serialPort == null)
            {
                return 0;
            }
            serialPort.Purge(lpInBuffer.Flags);
            return 1;
        }
    }
}
