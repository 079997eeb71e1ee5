namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// The interfaces a card reader is attached by.
	/// </summary>
	[Flags]
	public enum ReaderInterfacesMask
	{
		None = 0,
		Osdp = 1
	}
}
