// Stand-in for the configuration object model: a device the phone system detected on the network
// (plug and play request) that is not provisioned yet: its address, MAC, user agent and the
// "key=value;..." parameters it reported.
namespace SOLLAVEX.Configuration;

public class DeviceInfo : OMObject
{
    public string NetworkAddress { get => Get<string>(); set => Set(value); }

    public string MAC { get => Get<string>(); set => Set(value); }

    public string UserAgent { get => Get<string>(); set => Set(value); }

    public string Parameters { get => Get<string>(); set => Set(value); }

    /// <summary>When the phone was last seen on the network.</summary>
    public DateTimeOffset DetectedAt { get => Get<DateTimeOffset>(); set => Set(value); }
}
