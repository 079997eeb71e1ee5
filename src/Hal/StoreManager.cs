/*
 * Brings controller storage online at boot and records each step. InitializeStorage creates the
 * singleton and points its LogWriter at an in-memory buffer while RestoreDisks runs. On success it
 * writes that buffer to boot.log on the public region. On failure or an exception it sets
 * Application.Closing and shows a fatal-error status. RestoreDisks remounts the regions in a fixed
 * order, mounts the SD region, activates the USB host driver if needed and creates the download
 * directories.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
	public class StoreManager
	{
		/// <summary>
		/// Set by CreateInstance and cleared by Dispose; Instance returns null until CreateInstance
		/// has run.
		/// </summary>
		private static StoreManager instance;

		public TextWriter LogWriter;

		public static StoreManager CreateInstance()
		{
			if (instance == null)
			{
				instance = new StoreManager();
			}
			return instance;
		}

		public static StoreManager Instance
		{
			get
			{
				return instance;
			}
		}

		// Private constructor so instances can only be created through CreateInstance.
		StoreManager()
		{
		}

		public static bool InitializeStorage()
		{
			try
			{
				StringBuilder logBuilder = new StringBuilder();
				using (StringWriter logStringWriter = new StringWriter(logBuilder))
				{
					CreateInstance();
					Instance.LogWriter = logStringWriter;
					if (Instance.RestoreDisks())
					{
						if (!Directory.Exists(@"\PublicRegion\Logs"))
						{
							Directory.CreateDirectory(@"\PublicRegion\Logs");
						}
						// The boot log is written only after RestoreDisks succeeds, because
						// \PublicRegion is mounted there; constructing StreamWriter with a path
						// overwrites any earlier boot.log.
						using (StreamWriter logWriter = new StreamWriter(@"\PublicRegion\Logs\boot.log"))
						{
							logWriter.WriteLine(logBuilder);
							logWriter.Flush();
						}
						return true;
					}
					// The guard keeps the fatal status from being set again once shutdown has
					// already begun.
					if (!Application.Closing)
					{
						Application.Closing = true;
						System.Threading.Thread.Sleep(100);
						StatusLed.SetStatus(SystemStatus.FatalError);
					}
					return false;
				}
			}
			catch
			{
				Logger.LogCriticalMessage(LoggerClassPrefixes.General, () => "Fatal error while restoring storage devices.");
				Application.Closing = true;
				System.Threading.Thread.Sleep(100);
				StatusLed.SetStatus(SystemStatus.FatalError);
				return false;
			}
			finally
			{
				// The boot log's writer is disposed by now; later messages go to the console only.
				Instance.LogWriter = null;
			}
		}

		/// <summary>
		/// Writes to the console and, while InitializeStorage runs, to the boot-log buffer; this
		/// method and LogMessage are handed to the region objects so their output lands in the same
		/// places.
		/// </summary>
		private void LogMessageLine(string message)
		{
			if (LogWriter != null)
			{
				LogWriter.WriteLine(message);
			}
			Console.WriteLine(message);
		}

		private void LogMessage(string message)
		{
			if (LogWriter != null)
			{
				LogWriter.Write(message);
			}
			Console.Write(message);
		}

		public bool RestoreDisks()
		{
			try
			{
				LogMessageLine("Preparing storage for operation...");
				// Unmount the public store to make sure we are not locked there.
				using (StoragePublicRegion publicRegion = new StoragePublicRegion(LogMessage, LogMessageLine))
				{
					// Any failed mount step returns false at once and skips the remaining steps.
					if (!publicRegion.Unmount())
					{
						LogMessageLine("Fatal error: Unable to unmount public region.");
						return false;
					}

					// Mount the restricted region.
					using (StorageRestrictedRegion restrictedRegion = new StorageRestrictedRegion(LogMessage, LogMessageLine))
					{
						if (!restrictedRegion.CheckAndMount())
						{
							LogMessageLine("Fatal error: Unable to mount restricted region.");
							return false;
						}
					}

					// Mount the public store.
					// We can only do it after the restricted region has been checked and repaired.
					if (!publicRegion.CheckAndMount())
					{
						LogMessageLine("Fatal error: Unable to mount public region.");
						return false;
					}
				}

				using (StorageSDRegion storageSDRegion = new StorageSDRegion(LogMessage, LogMessageLine))
				{
					// The SD region's result is ignored, so a missing or failing card does not
					// stop startup.
					storageSDRegion.CheckAndMount();
				}
				LogMessageLine("**********************************");
				LogMessageLine("All available disks are online.");
				// Activate the USB host driver, if it is not already active.
				DeviceSearchType deviceSearchByName = DeviceSearchType.DeviceSearchByDeviceName;
				DevMgrDeviceInformationStructure deviceInformation = new DevMgrDeviceInformationStructure();
				deviceInformation.dwSize = (uint)Marshal.SizeOf(typeof(DevMgrDeviceInformationStructure));
				string deviceName = "HCD1";
				IntPtr lpstr = Marshal.StringToBSTR(deviceName);
				IntPtr deviceFound = NativeMethods.FindFirstDevice(deviceSearchByName, lpstr, ref deviceInformation);
				Marshal.FreeBSTR(lpstr);
				// A -1 handle from FindFirstDevice means no device named HCD1 was found, so the
				// driver is activated; a handle that was found is closed straight away.
				if (deviceFound.ToInt32() == -1)
				{
					IntPtr hDev = NativeMethods.ActivateDeviceEx(@"Drivers\NotActiveAtBoot\USBHOST", IntPtr.Zero, 0, IntPtr.Zero);
					// Zero and -1 both count as activation failure, which is only logged and does
					// not make RestoreDisks fail.
					if (hDev != IntPtr.Zero && hDev.ToInt32() != -1)
					{
						LogMessageLine("USB Host driver activated.");
					}
					else
					{
						LogMessageLine("Error: USB Host driver NOT activated.");
					}
				}
				else
				{
					NativeMethods.FindClose(deviceFound);
					LogMessageLine("USB Host driver already active.");
				}

				// Make sure the download directories exist on the restricted region.
				if (!Directory.Exists(@"\RestrictedRegion\Download"))
				{
					Directory.CreateDirectory(@"\RestrictedRegion\Download");
				}
				if (!Directory.Exists(@"\RestrictedRegion\Download\Extract"))
				{
					Directory.CreateDirectory(@"\RestrictedRegion\Download\Extract");
				}
				return true;
			}
			catch (Exception error)
			{
				LogMessageLine("Fatal error: Unable to bring controller storage online. " + error.Message);
			}
			return false;
		}

		private bool disposed;

		/// <summary>
		/// Only clears the static instance, so the next CreateInstance builds a new StoreManager;
		/// the disposed flag turns repeated calls into no-ops.
		/// </summary>
		private void dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			if (disposing)
			{
				instance = null;
			}
			disposed = true;
		}

		public void Dispose()
		{
			dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
