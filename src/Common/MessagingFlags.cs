namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// What the controller asks the device to report, sent as 4 bytes (MessagingFlagsExtensions).
	/// </summary>
	[Flags]
	public enum MessagingFlags
	{
		None = 0,
		Backcompatibility = 1,
		AllInputPoints = 2,
		InputResistanceValues = 4,
		LocalCommunications = 8
	}
}
