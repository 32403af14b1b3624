// Stand-in for the configuration object model: how a ring group rings its members.
namespace SOLLAVEX.Configuration;

public enum StrategyType
{
    Prioritized,
    RingAll,
    Paging,
    SimRings,
    Intercom,
    Hunt = Prioritized,
    Simultaneous = RingAll,
    Sequentially = Prioritized,
}
