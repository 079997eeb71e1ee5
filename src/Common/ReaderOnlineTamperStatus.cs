namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// One card reader's link and tamper state, as reported with the board's tamper.
	/// </summary>
	[Flags]
	public enum ReaderOnlineTamperStatus
	{
		None = 0,
		Online = 1,
		Tamper = 2
	}
}
