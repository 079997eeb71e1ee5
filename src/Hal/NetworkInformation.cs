using System.Net;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The network settings in use, as the IP helper reports them.
    /// </summary>
    public class NetworkInformation
    {
        /// <summary>
        /// One address of an adapter with its mask.
        /// </summary>
        public class AddressInformation
        {
            public IPAddress IPAddress;
            public IPAddress SubnetMask;
        }

        /// <summary>
        /// One network adapter.
        /// </summary>
        public class AdapterInformation
        {
            public AddressInformation[] Addresses;
            public IPAddress DefaultGateway;
        }

        public AdapterInformation[] Adapters;

        public IPAddress[] DnsServers;
    }
}
