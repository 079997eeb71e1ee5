/*
 * Sends full-duplex SPI transfers to peripherals through two driver handles that are opened when
 * the class is first used. CommunicateWithDevice maps a device to a handle and a chip select. It
 * pins the managed buffers so their addresses stay fixed, passes them to the driver in one
 * DeviceIoControl call, and then unpins them.
 */
using Solrovia.Peripheral.Common;
using System;
using System.Runtime.InteropServices;

namespace Solrovia.Peripheral.Hal
{
	public static class Spi
	{
		/// <summary>
		/// When the open fails, this raises a status flag, logs the failure and returns a zero
		/// handle, so later calls get zero instead of -1.
		/// </summary>
		private static nint initialize(string deviceName)
		{
			nint driverHandle = NativeMethods.CreateFile(deviceName, FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.Read | FileShare.Write, System.IntPtr.Zero, CreationDisposition.OpenExisting, FileAttribute.Normal, System.IntPtr.Zero);
			if (driverHandle.ToInt32() == -1)
			{
				StatusLed.AddStatus(SystemStatus.SpiInitializeFailed);
				Logger.LogCriticalMessage(LoggerClassPrefixes.Spi, () => string.Format("SPI driver ({0}) failed to open!", deviceName));
				return System.IntPtr.Zero;
			}

			return driverHandle;
		}

		private static nint driverHandleDataFlash = initialize("SPI1:");
		/// <summary>
		/// The second bus serves the SD card, the DAC and the accelerometer, which are told apart
		/// only by chip selects 0, 1 and 2.
		/// </summary>
		private static nint driverHandleAdc = initialize("SPI2:");

		public static nint DriverHandleAdc
		{
			get
			{
				return driverHandleAdc;
			}
		}

		private const int IOCTL_SPI_TRANSACTION = 0x1B2004;
		public static bool CommunicateWithDevice(SpiDevice device, byte [] transmitBuffer, byte [] receiveBuffer)
		{
			nint driverHandle;
			GCHandle dataReceiveHandle;
			GCHandle dataTransmitHandle;

			SpiTransactionStructure spiTransaction = new SpiTransactionStructure { };

			switch (device)
			{
				case SpiDevice.DataFlash:
				{
					driverHandle = driverHandleDataFlash;
					spiTransaction.chipSelect = 0;
					break;
				}
				case SpiDevice.Sd:
				{
					driverHandle = driverHandleAdc;
					spiTransaction.chipSelect = 0;
					break;
				}
				case SpiDevice.Dac:
				{
					driverHandle = driverHandleAdc;
					spiTransaction.chipSelect = 1;
					break;
				}
				case SpiDevice.Accelerometer:
				{
					driverHandle = driverHandleAdc;
					spiTransaction.chipSelect = 2;
					break;
				}
				// Unknown devices fail before any buffer is pinned.
				default:
					{
						return false;
					}
			}

			// NOTE: A call can be made with the transmit buffer also being the receive buffer (e.g. SD reads), this need to be accounted for when pinning the memory
			if (receiveBuffer == transmitBuffer || receiveBuffer == null)
			{
				// One pin covers both roles when the two buffers are the same array or there is no
				// receive buffer.
				dataTransmitHandle = GCHandle.Alloc(transmitBuffer, GCHandleType.Pinned);
				try
				{
					if (receiveBuffer != null)
					{
						spiTransaction.receiveBufferAddress = dataTransmitHandle.AddrOfPinnedObject();
					}
					else
					{
						// A null receive buffer reaches the driver as a zero address.
						spiTransaction.receiveBufferAddress = System.IntPtr.Zero;
					}
					spiTransaction.transmitBufferAddress = dataTransmitHandle.AddrOfPinnedObject();
					spiTransaction.bufferSize = (uint)transmitBuffer.Length;
					// A zero result from DeviceIoControl means failure, and the finally block
					// still unpins the buffer on that early return.
					if (NativeMethods.DeviceIoControl(driverHandle, IOCTL_SPI_TRANSACTION, ref spiTransaction, Marshal.SizeOf(typeof(SpiTransactionStructure)), System.IntPtr.Zero, 0, System.IntPtr.Zero, System.IntPtr.Zero) == 0)
					{
						return false;
					}
				}
				finally
				{
					dataTransmitHandle.Free();
				}
			}
			else
			{
				dataReceiveHandle = GCHandle.Alloc(receiveBuffer, GCHandleType.Pinned);
				dataTransmitHandle = GCHandle.Alloc(transmitBuffer, GCHandleType.Pinned);
				try
				{
					spiTransaction.receiveBufferAddress = dataReceiveHandle.AddrOfPinnedObject();
					spiTransaction.transmitBufferAddress = dataTransmitHandle.AddrOfPinnedObject();
					// Here the length comes from the receive buffer, so a 4-byte receive buffer
					// with an 8-byte transmit buffer gives a bufferSize of 4.
					spiTransaction.bufferSize = (uint)receiveBuffer.Length;
					if (NativeMethods.DeviceIoControl(driverHandle, IOCTL_SPI_TRANSACTION, ref spiTransaction, Marshal.SizeOf(typeof(SpiTransactionStructure)), System.IntPtr.Zero, 0, System.IntPtr.Zero, System.IntPtr.Zero) == 0)
					{
						return false;
					}
				}
				finally
				{
					dataReceiveHandle.Free();
					dataTransmitHandle.Free();
				}
			}

			return true;
		}
	}
}
