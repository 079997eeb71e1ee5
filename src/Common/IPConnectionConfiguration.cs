namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The TCP/IP link to the controller: its address and port, or auto-discovery of a
	/// controller by number (0xFFFF is any controller).
	/// </summary>
	public class IPConnectionConfiguration
	{
		/// <param name="connectionRequired">whether the device uses this link</param>
		/// <param name="useAutoDiscovery">find the controller instead of using controllerAddress</param>
		/// <param name="controllerAddress">the controller's IP address</param>
		/// <param name="port">the controller's TCP port</param>
		/// <param name="controllerNumber">the controller to discover, 0xFFFF for any</param>
		/// <param name="address">the device's address on the loop carried over this link</param>
		public IPConnectionConfiguration(bool connectionRequired, bool useAutoDiscovery, NetworkAddress controllerAddress,
			int port, int controllerNumber, int address)
		{
			ConnectionRequired = connectionRequired;
			UseAutoDiscovery = useAutoDiscovery;
			ControllerAddress = controllerAddress;
			Port = port;
			ControllerNumber = controllerNumber;
			Address = address;
		}

		public bool ConnectionRequired { get; private set; }

		public bool UseAutoDiscovery { get; private set; }

		public NetworkAddress ControllerAddress { get; private set; }

		public int Port { get; private set; }

		public int ControllerNumber { get; private set; }

		public int Address { get; private set; }
	}
}
