/*
 * Contract listing the IP addresses the PBX listens on and those where provisioning is allowed,
 * each with an includeIPv6 switch, plus the first usable IPv6 address.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace ExtensionUtils
{
    public interface IInterfaceList
    {
        /// <summary>Returns ip addresses where PBX is listening</summary>
        /// <param name="includeIPv6">True if IPv6 addresses should also be included</param>
        string[] GetAvailableIpAddresses(bool includeIPv6);

        /// <summary>Returns ip addresses where provisioning is allowed</summary>
        /// <param name="includeIPv6">True if IPv6 addresses should also be included</param>
        string[] GetAvailableProvisioningInterfaces(bool includeIPv6);

        /// <summary>Returns first usable IPv6 address</summary>
        string GetFirstIpV6Address();
    }
}
