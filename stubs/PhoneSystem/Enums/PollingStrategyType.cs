// Stand-in for the configuration object model: how a queue rings its agents.
namespace SOLLAVEX.Configuration;

public enum PollingStrategyType
{
    HuntInOrderSimultaneously,
    HuntInOrderInGroupsOf3,
    HuntRandomlySimultaneously,
    HuntRandomlyInGroupsOf3,
    RingAll,
    FewestCalls,
    LeastTalkTime,
    LongestWaitingAgent,
    RoundRobin,
    SkillsBasedRouting,
    SkillsBasedHunt,
    SkillsBasedRing,
    SkillsBasedFewestCalls,
}
