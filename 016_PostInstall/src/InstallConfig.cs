/*
 * Holds the installer's fixed settings as read-only properties: platform-dependent service and
 * database values, endpoint addresses, validation patterns, ports, extension numbers and relative
 * data paths. Every expression-bodied getter builds its value on each access, so callers receive
 * fresh Uri, UriBuilder and array objects. The per-protocol port block-lists share one common set.
 * The retry count and delay here drive every retrying request in ErpService.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GenericUtilsNet;

namespace PostInstall;

internal partial class InstallConfig : IInstallConfig
{
    /// <summary>
    /// On Linux this is a single slash. Elsewhere the C# literal yields two backslash characters, a
    /// doubled separator for embedding in SQL text.
    /// </summary>
    public string OsPathSeparatorForSqlString => RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/" : "\\\\";

    public Version ProductVersion => StaticVersion.FileVersion;

    public string MyPhonePatchVersion => "0.0.0.0";

    public Regex LicenseKeyRegex => LicenseKeyRegexGen();

    /// <summary>
    /// Matches four hyphen-separated groups of exactly four ASCII letters or digits, anchored at
    /// both ends. "AB12-cd34-EF56-gh78" matches, while a five-character group or a trailing space
    /// fails.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z0-9]){4}-([A-Za-z0-9]){4}-([A-Za-z0-9]){4}-([A-Za-z0-9]){4}$")]
    public static partial Regex LicenseKeyRegexGen();

    /// <summary>
    /// The setting (environment variable) with the base address of the online services (e.g.
    /// http://127.0.0.1:8000/); where it is set, every online service is asked at that address,
    /// with the path of its own address, and its host name is the one to resolve.
    /// </summary>
    public const string OnlineServicesVariable = "BACKEND_INSTALLER_SERVICES";

    internal static Uri Online(string url)
    {
        var services = Environment.GetEnvironmentVariable(OnlineServicesVariable);
        return string.IsNullOrEmpty(services) ? new Uri(url) : new Uri(new Uri(services), new Uri(url).PathAndQuery);
    }

    public string[] UrlsToResolveBeforeInstallation => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(OnlineServicesVariable))
        ? ["downloads.vendor.example", "activate.vendor.example"]
        : [Online("https://activate.vendor.example/").Host];

    public Uri FqdnDnsNamesUrl => Online("https://activate.vendor.example/apiv2/domains");

    public Uri ExternalIpUrl => Online("https://discoverv4.vendor.example/getip");

    public Uri PrompsetsDownloadsUri => Online("https://downloads-global.vendor.example/downloads/v200/templates/promptsets/promptsets.xml");

    public string[] CertificateFileExtensions => [".pem", ".crt", PfxFileExtension];

    public string PfxFileExtension => ".pfx";

    public string TemporarySelfSignedCertificateGeneratedParameterName => "TEMPORARY_SELF_SIGNED_CERTIFICATE_GENERATED";

    /// <summary>
    /// Matches one host label of 1 to 50 characters (1 + 48 + 1) made of letters, digits and inner
    /// hyphens. "my-pbx" passes, but "-pbx", "pbx-" and dotted names fail.
    /// </summary>
    public string FqdnNameRegex => "^([0-9A-Za-z]|[0-9A-Za-z][-0-9A-Za-z]{0,48}[0-9A-Za-z])$";
    /// <summary>
    /// The arguments are code, title, domain, group and the new-registration flag, the same order
    /// ErpService uses when it builds domains from the server list. Its code is the fallback when
    /// no domain is chosen.
    /// </summary>
    public FqdnDomain DefaultFqdnDomain => new FqdnDomain("eu", "Europe", "pbx.vendor.example", "Europe", true);
    public string TrueString => "1";
    public string FalseString => "0";

    public string DbServiceName => RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "postgresql" : "BRIVOLIA PhoneSystem Database Server";
    public TimeSpan ServiceStartTimeSpan => TimeSpan.FromSeconds(60);
    public UriBuilder CloudWebServiceUrl => new UriBuilder("http://localhost/BRIVOLIACloudWebService");

    public int MinPasswordLength => 10;

    public int MaxPasswordLength => 15;

    /// <summary>
    /// On Linux the host is a directory, which PostgreSQL clients treat as the location of a
    /// Unix-domain socket. Elsewhere the connection goes over TCP loopback on DatabasePort.
    /// </summary>
    public string DbHost => Environment.GetEnvironmentVariable(DbHostVariable) is { Length: > 0 } host ? host
        : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/var/run/postgresql" : "127.0.0.1";

    /// <summary>
    /// The setting (environment variable) naming the database server's host or socket folder, where
    /// it is not the installation's own.
    /// </summary>
    public const string DbHostVariable = "BACKEND_INSTALLER_DBHOST";
    public IPAddress LocalHost => IPAddress.Parse("127.0.0.1");
    public ushort DatabasePort => 5432;
    public string MasterDbName => "masterprofiles";
    public string MasterDbUser => "phonesystem";
    public string MasterDbInitialPassword => "DB_INITIAL_PASSWORD_PLACEHOLDER";
    public string TemplateDbName => "template1";
    public string TemplateDbUser => "phonesystem";
    public string TemplateDbInitialPassword => "DB_INITIAL_PASSWORD_PLACEHOLDER";
    public string CloudSystemAdminUserName => "phonesystem";

    public ushort DefaultWsApiPort => 5000;
    public string WebAdminUserName => "phonesystem";
    public ushort WebRtcExternalPortFirst => 9256;
    public ushort WebRtcExternalPortLast => 9499;
    public string ExternalSystemId => "phonesystem";
    public string TenantId => "single";
    public string ConferencePlaceExtension => "700";
    public string FaxToEmailGatewayExtension => "888";
    public string PINProtectIVRExtension => "777";
    public string VoiceMailSpecialMenuExtension => "999";
    public string LanguageCode => "en";
    public ushort DefaultHttpPort => 5004;
    public ushort NginxHttpPort => 80;
    public ushort NginxHttpsPort => 443;
    public ushort SipPort => 5060;
    public ushort TunnelPort => 5090;

    /// <summary>
    /// Lists the ports excluded for every protocol. Because this is a getter, each call allocates a
    /// new array, so GetPortRanges never alters a shared instance.
    /// </summary>
    private static PortRange[] CommonNotAllowedPorts =>
    [
        new PortRange(7000, 8999),
        new PortRange(9000, 10999),
        new PortRange(5080),
        new PortRange(5480, 5500),
        new PortRange(22), //ssh
        new PortRange(25), //smtp
        new PortRange(53), //DNS
        new PortRange(3389), //RDP
        new PortRange(12000, 12999),
        new PortRange(13000, 13999),
        new PortRange(14000, 14999),
        new PortRange(15374),
        new PortRange(6000), // X11
        new PortRange(5063)
    ];

    /// <summary>
    /// Appends the protocol-specific ranges to the common list and sorts the result by MinPort.
    /// OrderBy is stable, so ranges with equal MinPort keep their listed order.
    /// </summary>
    private static PortRange[] GetPortRanges(params PortRange[] additionalPortRanges) =>
        CommonNotAllowedPorts.Concat(additionalPortRanges).OrderBy(p => p.MinPort).ToArray();

    /// <summary>
    /// HTTP and HTTPS each exclude the other's standard port plus 5003-5004. The SIP and tunnel
    /// lists exclude both 80 and 443 as well.
    /// </summary>
    public PortRange[] NotAllowedHttpPorts => GetPortRanges(new PortRange(443), new PortRange(5003, 5004));

    public PortRange[] NotAllowedHttpsPorts => GetPortRanges(new PortRange(80), new PortRange(5003, 5004));

    public PortRange[] NotAllowedSipPorts => GetPortRanges(new PortRange(80), new PortRange(443), new PortRange(5003, 5004));

    public PortRange[] NotAllowedTunnelPorts => GetPortRanges(new PortRange(80), new PortRange(443), new PortRange(5003, 5004));

    public string ServiceWatcher => _BRIVOLIA.ServiceManager.ServiceInfo.ServerWatcher.Name;
    public string MediaServerName => _BRIVOLIA.ServiceManager.ServiceInfo.MediaServer.Name;
    public ushort CfgServerPort => 5485;
    public string CfgUserDefault => "cfguser_default";

    public int DefaultExtensionNumberLength => 3;
    /// <summary>
    /// ErpService makes at most CallErpRetryCount + 1 attempts. With 5 and 30 seconds, a failing
    /// request is tried 6 times with 5 waits, about 150 seconds of delay before the last error is
    /// thrown.
    /// </summary>
    public int CallErpRetryCount => 5;
    public TimeSpan CallErpRetryTimeout => TimeSpan.FromSeconds(30);

    public string DbAdminAppIniName => "DbAdminREADONLY";
    public string MsSettingsCacheIniName => "MSSettingsCache";
    public string MediaServerAdminIniName => "3cxmediaserver.ini";
    public string InstanceName => "Instance1";

    /// <summary>
    /// All paths below are relative and built with the platform separator, so this one is
    /// Data/Http/Reports on Linux.
    /// </summary>
    public string ReportsDirectoryPath => Path.Combine("Data", "Http", "Reports");
    public string SollavexInstanceFolderName => "Instance1";
    public string SollavexInstanceFoldersTemplate => "Instance*";
    public string HttpPath => Path.Combine("Data", "Http");
    public string UpdatesPath => Path.Combine("Data", "Updates");
    public string AdminServiceWebConfigPath => Path.Combine("Data", "Http", "BRIVOLIACloudWebService");
    public string InterfaceProvisioningPath => Path.Combine("Interface", "provisioning");
    public string RecordingsPath => Path.Combine("Data", "Recordings");
    public string IvrPromptsPath => Path.Combine("Data", "Ivr", "Prompts");
    public string IvrVoicemailPath => Path.Combine("Data", "Ivr", "Voicemail");
    public string BackupsFolder => Path.Combine("Data", "Backups");
    public string ConfigurationServerApplicationName => "DBProvider";
    public string ProvsubDir => Path.Combine("Data", "Http", "provsubdir");
    public string BinPath => "Bin";
    public string LogDirectoryPath => Path.Combine("Data", "Logs");
}
