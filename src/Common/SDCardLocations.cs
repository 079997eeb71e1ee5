namespace Solrovia.Peripheral.Common
{
	using System;
	using System.Runtime.InteropServices;
	using Solrovia.Peripheral.Hal;

	/// <summary>
	/// Where the SD card appears: the storage check (StorageSDRegion) mounts its store as the
	/// volume \SDRegion.
	/// </summary>
	public static class SDCardLocations
	{
		/// <summary>
		/// The root folder of the mounted SD card.
		/// </summary>
		public const string Root = "\\SDRegion";

		/// <summary>
		/// True while the OS reports a mounted volume at the SD card's root, as the storage check
		/// asks it.
		/// </summary>
		public static bool IsSDCardMounted()
		{
			CEVolumeInfo info = new CEVolumeInfo();
			IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
			try
			{
				Marshal.StructureToPtr(info, buffer, false);
				return NativeStorageManager.CeGetVolumeInfo(Root, CEVolumeInfoLevel.CeVolumeInfoLevelStandard, buffer);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}
	}
}
