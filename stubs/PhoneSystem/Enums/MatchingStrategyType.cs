// Stand-in for the configuration object model: how inbound calls are matched to a gateway or provider.
namespace SOLLAVEX.Configuration;

public enum MatchingStrategyType
{
    ByNumber,
    ByIPAddress,
    BySourceIdentification,
    /// <summary>Calls are not matched to the gateway.</summary>
    None,
    TrunkNumber,
    SourceIdentification = BySourceIdentification,
    // name of another revision (025)
    Match = ByNumber,
}
