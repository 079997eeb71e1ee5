namespace Solrovia.Peripheral.Common
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using Solrovia.Peripheral.Hal;

	/// <summary>
	/// The firmware update started from the web site: the upload lands in the download folder,
	/// and the last chunk hands it to the hardware layer's firmware updater; when that applies it,
	/// the device restarts. PostFirmwareChangeMessage tells the page how it went.
	/// </summary>
	public static class FirmwareUpdaterManager
	{
		/// <summary>
		/// The folder the web upload writes to (FirmwareDownload, with Path.Combine).
		/// </summary>
		const string downloadFolder = "\\RestrictedRegion\\Download";

		static string postFirmwareChangeMessage = string.Empty;

		/// <summary>
		/// The updater the program starts with; without one an upload is not applied.
		/// </summary>
		public static FirmwareUpdater FirmwareUpdater { get; set; }

		/// <summary>
		/// The progress or result of the last update, shown by the web site; cleared when an
		/// upload starts.
		/// </summary>
		public static string PostFirmwareChangeMessage
		{
			get { return postFirmwareChangeMessage; }
			set { postFirmwareChangeMessage = value ?? string.Empty; }
		}

		/// <summary>
		/// Deletes the files in the download folder, so a new upload starts from nothing.
		/// </summary>
		public static void CleanupDownloadLocation()
		{
			if (!Directory.Exists(downloadFolder))
			{
				Directory.CreateDirectory(downloadFolder);
				return;
			}

			foreach (string file in Directory.GetFiles(downloadFolder))
			{
				File.Delete(file);
			}
		}

		/// <summary>
		/// Applies the uploaded image on a thread of its own, so the upload's answer goes out
		/// first; when the updater applies it the program closes, which restarts the device.
		/// </summary>
		public static void RequestDeviceUpdate()
		{
			PostFirmwareChangeMessage = "Updating the firmware.";
			Thread thread = new Thread(performUpdate);
			thread.IsBackground = true;
			thread.Name = "FirmwareUpdaterManager";
			thread.Start();
		}

		static void performUpdate()
		{
			try
			{
				// The upload is the newest file in the folder (the cleanup at its start left no
				// other).
				string upload = new DirectoryInfo(downloadFolder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault();
				if (upload == null || FirmwareUpdater == null)
				{
					PostFirmwareChangeMessage = "The firmware update failed: no image or no updater.";
					return;
				}

				if (!FirmwareUpdater.PerformUpdate(upload))
				{
					PostFirmwareChangeMessage = "The firmware update failed: the image is corrupt or could not be written.";
					return;
				}

				PostFirmwareChangeMessage = "The firmware has been updated. The device restarts.";
				Logger.LogCriticalMessage(LoggerClassPrefixes.FirmwareUpdate, () => "WEB: Firmware updated, restarting.");
				Application.Closing = true;
			}
			catch (Exception ex)
			{
				PostFirmwareChangeMessage = "The firmware update failed: " + ex.Message;
				Logger.LogErrorMessage(LoggerClassPrefixes.FirmwareUpdate, () => "WEB: Firmware update failed. " + ex.Message);
			}
		}
	}
}
