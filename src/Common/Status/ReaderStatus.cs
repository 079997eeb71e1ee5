namespace Solrovia.Peripheral.Common.Status
{
	/// <summary>
	/// One card reader: its loop address, how it is attached, what it reports about itself and
	/// whether it is online and tampered.
	/// </summary>
	public class ReaderStatus
	{
		public int LogicalId { get; set; }

		public ReaderInterfacesMask Interface { get; set; }

		/// <summary>
		/// The OSDP vendor code.
		/// </summary>
		public int Manufacturer { get; set; }

		public string Model { get; set; }

		public string HardwareRevision { get; set; }

		public string SerialNumber { get; set; }

		/// <summary>
		/// "major.minor.build".
		/// </summary>
		public string FirmwareVersion { get; set; }

		public ReaderOnlineTamperStatus OnlineTamperStatus { get; set; }
	}
}
