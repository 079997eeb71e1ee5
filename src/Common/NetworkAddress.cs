namespace Solrovia.Peripheral.Common
{
	using System.Net;

	/// <summary>
	/// An IP address in the settings, e.g. the controller's.
	/// </summary>
	public class NetworkAddress
	{
		/// <summary>
		/// Reads dotted text such as "127.0.0.1"; text that is no address throws FormatException.
		/// </summary>
		public NetworkAddress(string address)
		{
			Address = IPAddress.Parse(address);
		}

		/// <summary>
		/// 0.0.0.0, the address used while the controller is found by auto-discovery.
		/// </summary>
		public static NetworkAddress CreateAddressAny()
		{
			return new NetworkAddress(IPAddress.Any.ToString());
		}

		public IPAddress Address { get; private set; }

		public override string ToString()
		{
			return Address.ToString();
		}
	}
}
