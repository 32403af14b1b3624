/*
 * Lists the machine's usable unicast addresses, one entry per address, with its interface name and
 * description, whether that interface has a gateway, and whether the address is IPv6.
 * GetIpAddresses wraps the lookup, adds an IPv6 flag, and logs then rethrows any failure.
 * IsLocalIp separately checks whether a given address is assigned to any interface.
 */
namespace IpUpdater
{
    using GenericUtilsNet;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;

    public struct GetIpAddressesResult
    {
        public IpInfo[] IpAddresses { get; }

        /// <summary>
        /// True when at least one listed entry is IPv6; an empty list gives false. A default
        /// instance of this struct has a null array.
        /// </summary>
        public bool HaveIPv6Addresses { get; }

        public GetIpAddressesResult(IpInfo[] ipAddresses, bool haveIPv6Addresses)
        {
            IpAddresses = ipAddresses;
            HaveIPv6Addresses = haveIPv6Addresses;
        }
    }

    public class IpInfo
    {
        /// <summary>
        /// Left out of JSON; IpAddressStr is serialized instead and shows [null] when no address is
        /// set.
        /// </summary>
        [JsonIgnore]
        public IPAddress? IpAddress { get; init; }

        public string IpAddressStr => IpAddress != null ? IpAddress.ToString() : "[null]";

        public string? Description { get; init; }

        public bool HasDefaultGateway { get; init; }

        public bool IsIpv6 { get; init; }
    }

    public interface IIpService
    {
        GetIpAddressesResult GetIpAddresses();

        bool IsLocalIp(IPAddress ipAddress);
    }

    public class IpService : IIpService
    {
        private ILogger m;

        public IpService(ILogger logger) => m = logger;

        private IpInfo[] TryGetLocalIpListOsDependent()
        {
            m.LogDebug("TryGetLocalIpListOsDependent");

            // Loopback interfaces are skipped, and each address passing IsAccessibleAddress
            // becomes one entry. The stable OrderBy then moves gateway-backed entries first and
            // keeps their original order, so A (no gateway), B (gateway), C (gateway) becomes B,
            // C, A.
            IpInfo[] ips = NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(addr => (addr.OperationalStatus == OperationalStatus.Up || addr.OperationalStatus == OperationalStatus.Unknown) && addr.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(addr =>
                {
                    var ipProps = addr.GetIPProperties();
                    // Only whether a gateway exists matters, and every address of this interface
                    // shares that flag.
                    var defaultGateway = ipProps.GatewayAddresses.FirstOrDefault();

                    return ipProps
                        .UnicastAddresses
                        .Where(i => i.IsAccessibleAddress())
                        .Select(addrInfo =>
                        {
                            return new IpInfo()
                            {
                                IpAddress = addrInfo.Address,
                                Description = addr.Name + " (" + addr.Description + ")",
                                HasDefaultGateway = defaultGateway != null,
                                IsIpv6 = addrInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                            };
                        });
                })
                .OrderBy(item => item.HasDefaultGateway ? 0 : 1) // Данная сортировка пытается определить IP адреса, которые имеют доступ в сеть
                .ToArray();


            // Skips the JSON serialization entirely when debug logging is off.
            if (m.IsEnabled(LogLevel.Debug))
            {
                m.LogDebug("TryGetLocalIpListOsDependent. Result = {Data}", JsonConvert.SerializeObject(ips));
            }

            return ips;
        }

        public GetIpAddressesResult GetIpAddresses()
        {
            try
            {
                var ipAddresses = TryGetLocalIpListOsDependent();
                return new GetIpAddressesResult(ipAddresses, ipAddresses.Any(ip => ip.IsIpv6));
            }
            catch (Exception ex)
            {
                m.LogError(ex, "GetIpAddresses exception ");
                // The bare throw keeps the original exception and stack trace for the caller after
                // logging.
                throw;
            }
        }

        public bool IsLocalIp(IPAddress ipAddress)
        {
            var ipStrs = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses);
            // Unlike GetIpAddresses, every interface is searched with no status, loopback or
            // accessibility filter, so an address on a loopback interface also matches through
            // IPAddress.Equals.
            return ipStrs.Any(addr => addr.Address.Equals(ipAddress));
        }
    }
}
