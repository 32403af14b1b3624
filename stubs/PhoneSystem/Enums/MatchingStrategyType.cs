// Stand-in for the configuration object model: how inbound calls are matched to a gateway or provider.
namespace SOLLAVEX.Configuration;

public enum MatchingStrategyType
{
    ByNumber,
    ByIPAddress,
    BySourceIdentification,
    TrunkNumber,
}
