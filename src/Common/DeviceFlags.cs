namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// Device options the controller sets with one command.
	/// </summary>
	[Flags]
	public enum DeviceFlags
	{
		None = 0,
		BeepReaderWhenCardPresent = 1
	}
}
