// Stand-in for Windows CE's IP helper (iphlpapi: GetAdaptersInfo, GetNetworkParams): reports the one
// network adapter of Board (address, mask, gateway, DNS servers) in the Win32 layouts.
namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Runtime.InteropServices;

    internal static class NativeIpHelper
    {
        internal const uint ERROR_SUCCESS = 0;
        internal const uint ERROR_BUFFER_OVERFLOW = 111;

        private static IP_ADDR_STRING entry(string address, string mask)
        {
            return new IP_ADDR_STRING { IpAddress = address, IpMask = mask };
        }

        /// <summary>
        /// Fills the caller's buffer with the adapter list; with a short buffer, sets the size
        /// needed and returns ERROR_BUFFER_OVERFLOW.
        /// </summary>
        internal static uint GetAdaptersInfo(IntPtr pAdapterInfo, ref uint pOutBufLen)
        {
            uint size = (uint)Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
            if (pAdapterInfo == IntPtr.Zero || pOutBufLen < size)
            {
                pOutBufLen = size;
                return ERROR_BUFFER_OVERFLOW;
            }
            IP_ADAPTER_INFO info = new IP_ADAPTER_INFO
            {
                AdapterName = "ENET1",
                Description = "Board Ethernet",
                AddressLength = 6,
                Address = new byte[8],
                Index = 1,
                Type = 6,
                DhcpEnabled = 1
            };
            lock (Board.Sync)
            {
                info.IpAddressList = entry(Board.IpAddress, Board.SubnetMask);
                info.GatewayList = entry(Board.Gateway, "255.255.255.255");
            }
            Marshal.StructureToPtr(info, pAdapterInfo, false);
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Fills the caller's buffer with FIXED_INFO; DNS servers after the first are chained in
        /// the same buffer, after the structure.
        /// </summary>
        internal static uint GetNetworkParams(IntPtr pFixedInfo, ref uint pOutBufLen)
        {
            string[] dnsServers;
            lock (Board.Sync)
            {
                dnsServers = Board.DnsServers;
            }
            int fixedSize = Marshal.SizeOf(typeof(FIXED_INFO));
            int entrySize = Marshal.SizeOf(typeof(IP_ADDR_STRING));
            uint size = (uint)(fixedSize + Math.Max(0, dnsServers.Length - 1) * entrySize);
            if (pFixedInfo == IntPtr.Zero || pOutBufLen < size)
            {
                pOutBufLen = size;
                return ERROR_BUFFER_OVERFLOW;
            }
            FIXED_INFO info = new FIXED_INFO
            {
                HostName = new byte[132],
                DomainName = new byte[132],
                ScopeId = new byte[260],
                EnableDns = 1,
                DnsServerList = entry(dnsServers.Length > 0 ? dnsServers[0] : "", "")
            };
            IntPtr next = IntPtr.Zero;
            for (int i = dnsServers.Length - 1; i >= 1; i--)
            {
                IntPtr at = pFixedInfo + fixedSize + (i - 1) * entrySize;
                IP_ADDR_STRING server = entry(dnsServers[i], "");
                server.Next = next;
                Marshal.StructureToPtr(server, at, false);
                next = at;
            }
            info.DnsServerList.Next = next;
            Marshal.StructureToPtr(info, pFixedInfo, false);
            return ERROR_SUCCESS;
        }
    }
}
