// Stand-in for the configuration object model: an outbound call rule (prefix, groups it applies to).
namespace SOLLAVEX.Configuration;

public class OutboundRule : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Prefix { get => Get<string>(); set => Set(value); }

    public Group[] DNGroups { get => GetRefs<Group>(); set => SetRefs(value); }
}
