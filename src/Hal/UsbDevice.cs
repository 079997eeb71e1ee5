using System;
using System.Threading;
using System.Runtime.CompilerServices;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Status;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// USB component of the HAL
    /// </summary>
    public class UsbDevice : IUsbDevice
    {
        #region Public Properties/Events
        /// <summary>
        /// Accesses the singleton
        /// </summary>
        public static UsbDevice Instance
        {
            get
            {
                // The first access opens the driver and starts the monitor thread.
                if (instance == null)
                    instance = new UsbDevice();

                return instance;
            }
        }

        /// <summary>
        /// Initializes the Usb device.
        /// </summary>
        public void Initialize()
        {
            if (monitorThread == null)
                monitorThread = null;
        }

        /// <summary>
        /// Invoked when the USB device is connected. (Depends on OS/PCB)
        /// </summary>
        public event EventHandler<EventArgs> DeviceConnected;

        /// <summary>
        /// Invoked when the USB device is disconnected. (Depends on OS/PCB)
        /// </summary>
        public event EventHandler<EventArgs> DeviceDisconnected;
        #endregion
        #region Private Members
        // Private singleton instance member
        static UsbDevice instance;

        IntPtr usbCableAttachEvent = IntPtr.Zero;
        Thread monitorThread;
        IntPtr driverHandle = IntPtr.Zero;
        #endregion
        #region Constructor/Driver Initialization
        /// <summary>
        /// Monitors the USB Device Driver for Events
        /// </summary>
        private UsbDevice()
        {
            // Events can fire as soon as this returns, because the monitor thread is already
            // running.
            driverHandle = initializeDriverHandle();
        }

        private IntPtr initializeDriverHandle()
        {
            usbCableAttachEvent = NativeMethods.OpenEvent(0x1F0003, false, "IO8603_USB_CONNECT_STATUS");

            // Open the driver
            IntPtr driverHandle = NativeMethods.CreateFile("UFN1:",
                                    FileAccess.GenericRead | FileAccess.GenericWrite,
                                    FileShare.Read | FileShare.Write,
                                    IntPtr.Zero,
                                    CreationDisposition.OpenExisting,
                                    FileAttribute.Normal,
                                    IntPtr.Zero);

            // -1 is INVALID_HANDLE_VALUE. The failure is reported, but the handle is still kept
            // and the monitor still starts, so the IOCTL methods then return false.
            if (driverHandle.ToInt32() == -1)
            {
                StatusLed.AddStatus(SystemStatus.CommsFault);
                Logger.LogCriticalMessage(LoggerClassPrefixes.UsbDevice, () => { return "USBFN driver failed to open!"; });
            }

            monitorThread = new Thread(monitorThreadMethod);
            monitorThread.Name = "Usb Monitor Thread";
            monitorThread.IsBackground = true;
            monitorThread.Start();

            return driverHandle;
        }
        #endregion
        #region IUsbDevice
        /// <summary>
        /// Allow another USB connection
        /// </summary>
        public bool AllowNewUsbConnection()
        {
            // No input or output buffers are passed. A zero result from DeviceIoControl means
            // failure and maps to false.
            if (NativeMethods.DeviceIoControl(driverHandle, 0x222000,
                    IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Thread responsible for monitoring for USB events
        /// </summary>
        private void monitorThreadMethod()
        {
            // Index 0 is the cable event and index 1 is application closing. Any other result ends
            // the loop.
            IntPtr[] handles = new IntPtr[] { usbCableAttachEvent, Application.ClosingEvent };
            while (true)
            {
                int ret = NativeMethods.WaitForMultipleObjects(2, handles, 0, NativeMethods.INFINITE);
                if (ret == 0)
                {
                    // Attach or detach is decided by reading GPIO pin 13 when signalled, not from
                    // the event itself.
                    if (IsCableAttached)
                    {
                        if (DeviceConnected != null)
                            DeviceConnected(null, null);
                        else
                        {
                            // With no subscriber, the event is re-signalled after 100 so the
                            // change is delivered once a handler attaches. This repeats about
                            // every 100 until then.
                            Thread.Sleep(100);
                            NativeMethods.SetEvent(usbCableAttachEvent);
                        }
                    }
                    else
                    {
                        if (DeviceDisconnected != null)
                            DeviceDisconnected(null, null);
                        else
                        {
                            Thread.Sleep(100);
                            NativeMethods.SetEvent(usbCableAttachEvent);
                        }
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Causes the linux driver to terminate searching for the USB port
        /// </summary>
        public bool TerminateUsbDriverScan()
        {
            if (NativeMethods.DeviceIoControl(driverHandle, 0x222004,
                    IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Causes the the driver to dismount the mass storage device file structures
        /// This must be performed upon receipt of the USB dismount command from the 
        /// USB host
        /// </summary>
        public bool DismountFileSystemDriver()
        {
            if (NativeMethods.DeviceIoControl(driverHandle, 0x222008,
                    IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Causes the USB driver to mount the file system again if 
        /// it had dismounted the file system
        /// </summary>
        public bool MountFileSystemDriver()
        {
            if (NativeMethods.DeviceIoControl(driverHandle, 0x22200C,
                    IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Determines if the cable is physically connected
        /// </summary>
        public bool IsCableAttached
        {
            get
            {
                bool value;
                Gpio.GetInput(GpioPort.LocalIo, 13, out value);
                return value;
            }
        }
        #endregion
    }
}
