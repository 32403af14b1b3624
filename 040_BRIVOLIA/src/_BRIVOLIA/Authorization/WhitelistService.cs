/*
 * Decides whether a client IP may reach restricted functions. The allow-list comes from the phone
 * system as CIDR entries and is stored as pairs of pre-masked address bytes and mask bytes. It is
 * rebuilt whenever the IP_WHITELIST or IPv6 bypass parameter changes. Loopback, IPv6 link-local
 * and RFC 1918 IPv4 addresses count as internal, and the list is consulted only while the system's
 * access restriction is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using SOLLAVEX.Configuration;
using ConfigurationManagementModel;
using ExtensionUtils;

using System.Diagnostics.CodeAnalysis;

using NetDevPack.Security.Jwt.Core.Interfaces;

namespace _BRIVOLIA.Authorization;

internal class WhitelistService : IWhitelistService, IDisposable
{

    // internally the config is stored as a tuple of ipv4/6 of (ipNetwork, Mask)
    private (byte[], byte[])[] _config;

    /// <summary>
    /// True when the bypass parameter equals "1"; every IPv6 address then counts as allow-listed.
    /// </summary>
    private bool _byPassIpV6;

    private readonly IPhoneSystem _phoneSystem;

    private readonly string ByPassIpV6ParamName = "DISABLE_IPV6_CONSOLE_RESTRICTIONS";

    // lock object
    private readonly object _sync = new();

    /// <summary>
    /// Subscribes to change notifications before the first read; Dispose must be called to
    /// unsubscribe.
    /// </summary>
    public WhitelistService(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
        _phoneSystem.Updated += Root_Updated;
        _phoneSystem.Inserted += Root_Updated;
        _phoneSystem.Deleted += Root_Updated;
        (_byPassIpV6, _config) = ReadConfiguration();
    }

    private (bool IPv6Bypass, (byte[], byte[])[]) ReadConfiguration()
    {
        var ipBytes = new List<(byte[], byte[])>();
        foreach (var ipEntry in _phoneSystem.GetIpWhitelist())
        {
            if (IpAddressFuncs.TryConvertCidrToIpMask(ipEntry, out var v))
            {
                var ip = v.Item1.GetAddressBytes();
                var msk = v.Item2.GetAddressBytes();
                for (int i = 0; i < ip.Length; i++)
                {
                    ip[i] = (byte)(ip[i] & msk[i]); // apply the mask to the ip in store the masked ip
                }
                ipBytes.Add(new(ip, msk));
            }
        }
        return new(_phoneSystem.GetParameterValue(ByPassIpV6ParamName) == "1", ipBytes.ToArray());
    }

    private void Root_Updated(object sender, NotificationEventArgs e)
    {
        if (e.EntityName != "PARAMETER") { return; }

        var parameter = (Parameter)e.ConfObject;
        if (!parameter.Name.Equals("IP_WHITELIST", StringComparison.Ordinal) &&
            !parameter.Name.Equals(ByPassIpV6ParamName, StringComparison.Ordinal)) { return; }

        // update regardless of the operation type
        lock (_sync)
        {
            (_byPassIpV6, _config) = ReadConfiguration();
        }
    }

    private static bool IsInternal(IPAddress toTest)
    {
        if (IPAddress.IsLoopback(toTest) || toTest.IsIPv6LinkLocal) { return true; }

        if (toTest.AddressFamily == AddressFamily.InterNetworkV6) { return false; }
        var bytes = toTest.GetAddressBytes();


        /* https://www.rfc-editor.org/rfc/rfc1918
            True if the address is an RFC 1918 private address ( 
            10.0.0.0/8, 172.16.0.0/12, or 192.168.0.0/16) 

           For IPV6, there's no "standard" way to do that. Let's assume that we should not allow
           any IPV6 connection -at all.

           At this time we need to work with IPV4.
           org.apache.catalina.valves.RemoteAddrValve
        */
        return bytes[0] switch
        {
            10 => true, // 10.0.0.0/8
            172 => bytes[1] < 32 && bytes[1] >= 16, //  172.16.0.0/12, 
            192 => bytes[1] == 168, // 192.168.0.0/16
            _ => false,
        };
    }



    /// <summary>
    /// The IPv6 bypass is checked first, then the internal ranges; with the restriction off, every
    /// address passes.
    /// </summary>
    public bool IsWhitelisted(IPAddress addr)
    {
        lock (_sync)
        {
            if (_byPassIpV6 && addr.AddressFamily == AddressFamily.InterNetworkV6) { return true; }
        }

        if (IsInternal(addr)) { return true; }

        if (_phoneSystem.GetAccessRestricted())
        {
            (byte[], byte[])[] config;
            lock (_sync)
            {
                // Readers copy the reference under the lock and scan it outside; a built array is
                // never changed afterwards, so the scan sees one consistent list.
                config = _config;
            }
            return IsWhitelisted(addr, config);
        }

        return true;
    }

    /// <summary>
    /// Internal addresses are never external; with the restriction off, every other address is
    /// external.
    /// </summary>
    public bool IsExternal(IPAddress addr)
    {
        // first check is to see if is it an external address
        if (IsInternal(addr)) { return false; }

        if (_phoneSystem.GetAccessRestricted())
        {
            (byte[], byte[])[] config;
            lock (_sync)
            {
                config = _config;
            }
            return !IsWhitelisted(addr, config);
        }

        return true;
    }


    private static bool IsWhitelisted(IPAddress addr, (byte[], byte[])[] config) {
 
        var bytes = addr.GetAddressBytes();
        foreach (var v in config.Where(cfg => cfg.Item1.Length == bytes.Length))
        {
            int i = 0;
            for (; i < bytes.Length; i++)
            {
                if ((bytes[i] & v.Item2[i]) != v.Item1[i]) { break; }
            }
            if (i == bytes.Length) { return true; }
        }
        return false;
    }

    public void Dispose()
    {
        _phoneSystem.Updated -= Root_Updated;
        _phoneSystem.Deleted -= Root_Updated;
        _phoneSystem.Inserted -= Root_Updated;
    }
}
