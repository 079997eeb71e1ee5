namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The device's MAC address before the serial number's last field is put in bytes 4 (high)
	/// and 5 (low).
	/// </summary>
	public static class DeviceMacAddress
	{
		public const int MacAddressMajorIndex = 4;
		public const int MacAddressMinorIndex = 5;

		/// <summary>
		/// A new array each time, so the caller may fill it in.
		/// </summary>
		public static byte[] Empty
		{
			get { return new byte[] { 0x00, 0xE0, 0x42, 0x8E, 0x00, 0x00 }; }
		}
	}
}
