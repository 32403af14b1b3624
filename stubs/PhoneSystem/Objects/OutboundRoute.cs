// Stand-in for the configuration object model: one route of an outbound rule (kept in the rule):
// the gateway and the digits stripped, prepended and appended.
namespace SOLLAVEX.Configuration;

public class OutboundRoute : OMObject
{
    public Gateway Gateway { get => GetRef<Gateway>(); set => SetRef(value); }

    public byte StripDigits { get => Get<byte>(); set => Set(value); }

    public string Prepend { get => Get<string>(); set => Set(value); }

    public string Append { get => Get<string>(); set => Set(value); }

    public string CallerID { get => Get<string>(); set => Set(value); }
}
