/*
 * Network part of the setup: FQDN choices and the flags that skip their prompts, the IP type and
 * addresses, the nginx, SIP and tunnel ports, and backend URLs. PublicIp and LocalIp are written
 * to JSON as text through IPAddressConverter.
 */
using Newtonsoft.Json;
using System.Net;

namespace PostInstall;


public class NetworkSettings
{
    public bool Need3cxFqdn { get; set; }
    public bool UseNat { get; set; }

    public FqdnType FqdnType { get; set; }

    public string ExternalFqdn { get; set; }

    public string InternalFqdn { get; set; }

    public string DomainGroup { get; set; }

    public FqdnDomain FqdnDomain { get; set; }

    public bool SkipInternalFqdnSettings { get; set; }

    public bool SkipExternalFqdnSettings { get; set; }

    public bool Skip3cxFqdnSettings { get; set; }

    public bool SkipNeed3cxFqdnSettings { get; set; }

    public bool SkipFqdnDnsNameSettings { get; set; }

    public bool SkipEnableDnsHelper { get; set; }
    public bool EnableDnsHelper { get; set; }
    public IpType IpType { get; set; }

    [JsonConverter(typeof(IPAddressConverter))]
    public IPAddress PublicIp { get; set; }

    [JsonConverter(typeof(IPAddressConverter))]
    public IPAddress LocalIp { get; set; }

    public ushort NginxHttpPort { get; set; }
    public ushort NginxHttpsPort { get; set; }

    public bool HostsFileUpdated { get; set; }

    public ushort SipPort { get; set; }
    public ushort TunnelPort { get; set; }

    public string WebmeetingFqdn { get; set; }

    /// <summary>
    /// The domain suffix is added only when Need3cxFqdn is true and a domain is set; ExternalFqdn
    /// "host" with Domain "zone" gives "host.zone".
    /// </summary>
    public string FullExternalFqdn
    {
        get
        {
            if (!Need3cxFqdn)
            {
                return ExternalFqdn;
            }

            return ExternalFqdn +
                   (FqdnDomain == null
                       ? string.Empty
                       : "." + FqdnDomain.Domain);
        }
    }

    /// <summary>
    /// Falls back to the full external name when InternalFqdn is null or empty.
    /// </summary>
    public string FullInternalFqdn
    {
        get
        {
            if (!string.IsNullOrEmpty(InternalFqdn))
            {
                return InternalFqdn;
            }

            return FullExternalFqdn;
        }
    }

    public string BackendServerUrl { get; set; }

    public string BackendServerListenUrls { get; set; }
}
