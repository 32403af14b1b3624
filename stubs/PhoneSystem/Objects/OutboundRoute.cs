// Stand-in for the configuration object model: one of the routes of an outbound rule (kept in the
// rule): the gateway it goes out through and how the dialed number is changed on the way.
namespace SOLLAVEX.Configuration;

public class OutboundRoute : OMObject
{
    public Gateway Gateway { get => GetRef<Gateway>(); set => SetRef(value); }

    public string Append { get => Get<string>(); set => Set(value); }

    public string Prepend { get => Get<string>(); set => Set(value); }

    public byte StripDigits { get => Get<byte>(); set => Set(value); }

    public string CallerID { get => Get<string>(); set => Set(value); }
}
