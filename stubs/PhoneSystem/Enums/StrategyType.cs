// Stand-in for the configuration object model: how a ring group rings its members.
namespace SOLLAVEX.Configuration;

public enum StrategyType
{
    Prioritized,
    RingAll,
    Paging,
    SimRings,
    Hunt = Prioritized,
    Simultaneous = RingAll,
    Intercom,
    Sequentially = Prioritized,
}
