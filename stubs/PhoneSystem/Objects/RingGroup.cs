// Stand-in for the configuration object model: a ring group and its member DNs.
namespace SOLLAVEX.Configuration;

public class RingGroup : DN
{
    /// <summary>Seconds the members' phones ring.</summary>
    public ushort RingTime { get => Get<ushort>(); set => Set(value); }

    public string Name { get => Get<string>(); set => Set(value); }

    public StrategyType RingStrategy { get => Get<StrategyType>(); set => Set(value); }

    public DN[] Members { get => GetRefs<DN>(); set => SetRefs(value); }

    /// <summary>Where a call goes when no member answers (kept in the ring group).</summary>
    public Destination ForwardNoAnswer => GetChild<Destination>();
}
