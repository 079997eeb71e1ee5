namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// The settings the web site changes, as keys of the changes it hands to its apply classes.
	/// </summary>
	public enum ConfigurationItem
	{
		UseDHCPServer,
		SubnetMask,
		IPAddress,
		DNSServer,
		DefaultGateway,
		Connection_Serial,
		WebServerEnabled,
		WebServerPort,
		WebServerPassword,
		UseAutoDiscovery,
		Connection_TCP,
		DeviceAddress,
		PowerSupplyType,
		Logging,
		DegradedMemoryEnabled,
		AllowReaderLedsToTurnOff,
		OsdpBaudRate,
		OsdpSecureChannelBaseKey,
		SamAuthenticationRequired,
		BeepReaderWhenCardPresent,
		SyslogServerIPAddress,
		SamBlackList
	}
}
