/*
 * Reads the adapters' addresses, masks and gateways, and optionally the DNS servers, from the IP
 * helper. Each query is made twice: first with no buffer to learn the size, then into a buffer of
 * that size. The result is walked as a chain of structures linked by Next pointers. Each native
 * buffer is freed in a finally block before the method returns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Reads the network settings in use (which DHCP may have given) from the IP helper.
    /// </summary>
    public class NetworkAdapter
    {
        public NetworkAdapter()
        {
        }

        /// <summary>
        /// The adapters with their addresses and gateway and, when asked, the DNS servers; false
        /// when the IP helper cannot give them.
        /// </summary>
        public bool GetNetworkInformation(bool includeDnsServers, out NetworkInformation info)
        {
            info = new NetworkInformation();
            info.DnsServers = new IPAddress[0];

            List<NetworkInformation.AdapterInformation> adapters = new List<NetworkInformation.AdapterInformation>();
            uint size = 0;
            // With no buffer, this call only writes the needed size into size; its result goes
            // unchecked, since the second call's result decides.
            NativeIpHelper.GetAdaptersInfo(IntPtr.Zero, ref size);
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (NativeIpHelper.GetAdaptersInfo(buffer, ref size) != NativeIpHelper.ERROR_SUCCESS)
                {
                    return false;
                }
                // Each adapter record gives the address of the next one, and a zero Next ends the
                // walk.
                for (IntPtr next = buffer; next != IntPtr.Zero; )
                {
                    IP_ADAPTER_INFO adapter = (IP_ADAPTER_INFO)Marshal.PtrToStructure(next, typeof(IP_ADAPTER_INFO));
                    List<NetworkInformation.AddressInformation> addresses = new List<NetworkInformation.AddressInformation>();
                    foreach (IP_ADDR_STRING address in list(adapter.IpAddressList))
                    {
                        addresses.Add(new NetworkInformation.AddressInformation
                        {
                            IPAddress = IPAddress.Parse(address.IpAddress),
                            SubnetMask = IPAddress.Parse(address.IpMask)
                        });
                    }
                    adapters.Add(new NetworkInformation.AdapterInformation
                    {
                        Addresses = addresses.ToArray(),
                        DefaultGateway = string.IsNullOrEmpty(adapter.GatewayList.IpAddress) ? IPAddress.Any : IPAddress.Parse(adapter.GatewayList.IpAddress)
                    });
                    next = adapter.Next;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            // Adapters is set only after the whole chain has been read. If GetAdaptersInfo fails,
            // the method returns false with Adapters still null and DnsServers empty.
            info.Adapters = adapters.ToArray();

            if (includeDnsServers)
            {
                size = 0;
                NativeIpHelper.GetNetworkParams(IntPtr.Zero, ref size);
                buffer = Marshal.AllocHGlobal((int)size);
                try
                {
                    // A failure here returns false even though Adapters is already filled in info.
                    if (NativeIpHelper.GetNetworkParams(buffer, ref size) != NativeIpHelper.ERROR_SUCCESS)
                    {
                        return false;
                    }
                    FIXED_INFO fixedInfo = (FIXED_INFO)Marshal.PtrToStructure(buffer, typeof(FIXED_INFO));
                    List<IPAddress> dnsServers = new List<IPAddress>();
                    foreach (IP_ADDR_STRING server in list(fixedInfo.DnsServerList))
                    {
                        dnsServers.Add(IPAddress.Parse(server.IpAddress));
                    }
                    info.DnsServers = dnsServers.ToArray();
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            return true;
        }

        /// <summary>
        /// The entries of an address list; an empty first entry means an empty list.
        /// </summary>
        private static IEnumerable<IP_ADDR_STRING> list(IP_ADDR_STRING first)
        {
            // The first entry sits inline in its parent structure, so an empty address text, not a
            // null pointer, marks an empty list. Later entries are read through Next; the walk
            // stops at a zero Next or at an entry with an empty address.
            for (IP_ADDR_STRING entry = first; !string.IsNullOrEmpty(entry.IpAddress); )
            {
                yield return entry;
                if (entry.Next == IntPtr.Zero)
                {
                    yield break;
                }
                entry = (IP_ADDR_STRING)Marshal.PtrToStructure(entry.Next, typeof(IP_ADDR_STRING));
            }
        }
    }
}
