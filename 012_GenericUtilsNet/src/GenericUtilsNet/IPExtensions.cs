using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GenericUtilsNet
{
    public static class IPExtensions
    {
        /// <summary>
        /// True for an address that other hosts can reach: IPv4 or IPv6, not loopback, not
        /// link-local (169.254.x.x, fe80::/10), not multicast or site-local.
        /// </summary>
        public static bool IsAccessibleAddress(this UnicastIPAddressInformation info)
        {
            var address = info?.Address;
            if (address == null || IPAddress.IsLoopback(address))
                return false;
            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    var bytes = address.GetAddressBytes();
                    return !(bytes[0] == 169 && bytes[1] == 254);
                case AddressFamily.InterNetworkV6:
                    return !address.IsIPv6LinkLocal && !address.IsIPv6Multicast && !address.IsIPv6SiteLocal;
                default:
                    return false;
            }
        }
    }
}
