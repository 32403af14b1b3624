/*
 * For every unicast address on this machine, recomputes the rule IsAccessibleAddress should follow
 * and compares it with the method's answer.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part012;

public class NetworkTests
{
    [Fact]
    public void IsAccessibleAddress_DropsLoopbackAndLinkLocal()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).ToList();
        Assert.NotEmpty(addresses);
        foreach (var info in addresses)
        {
            var a = info.Address;
            // Accessible means not loopback and, for IPv4, outside 169.254.x.x; for IPv6 it also
            // must not be link-local, site-local or multicast, and any other family is never
            // accessible.
            bool expected = !IPAddress.IsLoopback(a) && (a.AddressFamily == AddressFamily.InterNetwork
                ? !a.ToString().StartsWith("169.254.", StringComparison.Ordinal)
                : a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal && !a.IsIPv6Multicast);
            Assert.Equal(expected, info.IsAccessibleAddress());
        }
        // Needs a loopback address among the machine's interfaces, which must be reported as not
        // accessible.
        Assert.Contains(addresses, a => IPAddress.IsLoopback(a.Address) && !a.IsAccessibleAddress());
    }
}
