using System;

namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The USB device port: cable attach and detach, and the mass-storage driver's requests.
    /// </summary>
    public interface IUsbDevice
    {
        void Initialize();

        event EventHandler<EventArgs> DeviceConnected;

        event EventHandler<EventArgs> DeviceDisconnected;

        bool AllowNewUsbConnection();

        bool TerminateUsbDriverScan();

        bool DismountFileSystemDriver();

        bool MountFileSystemDriver();

        bool IsCableAttached { get; }
    }
}
