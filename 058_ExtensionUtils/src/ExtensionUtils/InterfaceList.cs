/*
 * Keeps a snapshot of this machine's usable unicast addresses, reloaded whenever the OS reports an
 * address change. It combines that snapshot with configured SIP domain parameters to list the
 * hosts phones can be provisioned against. Both snapshot fields are replaced under one lock, so
 * readers never see a new address list paired with an old IPv6 entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

internal class InterfaceList : IInterfaceList, IDisposable
{
    private static readonly string[] InterfaceParameterNames =
    [
        "DEFAULTLOCALIP",
        "SIPDOMAIN2",
        "SIPDOMAIN"
    ];

    private readonly object Sync = new();

    private IPAddress _ipV6;
    private IPAddress[] _knownAddresses = [];
    private readonly IPhoneSystem _ps;

    public InterfaceList(IPhoneSystem ps)
    {
        _ps = ps;
        // NetworkChange is static, so this subscription keeps the instance alive and reloading
        // until Dispose removes it.
        NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        ReloadInterfaceList();
    }

    private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e) => ReloadInterfaceList();

    private void ReloadInterfaceList()
    {
        lock (Sync)
        {
            // Tunnel interfaces are skipped, and the remaining addresses are filtered by
            // IsAccessibleAddress.
            _knownAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Where(GenericUtilsNet.IPExtensions.IsAccessibleAddress)
                .Select(addr => addr.Address)
                .ToArray();

            // The first IPv6 address in interface enumeration order, or null when there is none.
            _ipV6 = _knownAddresses.FirstOrDefault(addr => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
        }
    }

    /// <summary>
    /// The HashSet drops an address that appears on more than one interface. IPv6 entries are
    /// removed unless they are requested.
    /// </summary>
    private static string[] ToStringIPList(IPAddress[] list, bool includeIPv6) =>
        new HashSet<IPAddress>(list.Where(ip => includeIPv6 || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)).Select(x => x.ToString()).ToArray();

    public string[] GetAvailableIpAddresses(bool includeIPv6)
    {
        lock (Sync)
        {
            return includeIPv6 ? ToStringIPList(_knownAddresses, true) : ToStringIPList(_knownAddresses, false);
        }
    }

    public string GetFirstIpV6Address()
    {
        lock (Sync)
        {
            return _ipV6?.ToString() ?? string.Empty;
        }
    }

    public string[] GetAvailableProvisioningInterfaces(bool includeIPv6)
    {
        var result = new HashSet<string>();
        // With split DNS the SIP domain is added first and must exist. The HashSet keeps it from
        // appearing twice when the parameter loop reads it again.
        if (_ps.IsSplitDNS())
        {
            var sipdomain = _ps.GetRequiredParameterValue("SIPDOMAIN");
            result.Add(sipdomain);
        }

        foreach (var name in InterfaceParameterNames)
        {
            var parameter = _ps.GetParameterValue(name);
            if (!string.IsNullOrEmpty(parameter))
            {
                result.Add(parameter);
            }
        }

        result.UnionWith(GetAvailableIpAddresses(includeIPv6));

        return result.ToArray();
    }

    public void Dispose() => NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
}
