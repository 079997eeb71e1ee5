namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// The link a device-loop address is asked for: the serial loop or the TCP link. The device
	/// has one address, used on both.
	/// </summary>
	public enum DeviceLoopAddressType
	{
		Comms,
		Tcp
	}
}
