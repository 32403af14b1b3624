// Stand-in for the configuration object model: a forwarding profile of an extension (embedded in
// it): routes when available, or when away / out of office.
namespace SOLLAVEX.Configuration;

public class FwdProfile : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public RoutingType TypeOfRouting { get => Get<RoutingType>(); set => Set(value); }

    /// <summary>No push notifications of calls while this profile is active.</summary>
    public bool BlockPushCalls { get => Get<bool>(); set => Set(value); }

    /// <summary>Calls also ring the user's mobile client.</summary>
    public bool RingMyMobile { get => Get<bool>(); set => Set(value); }

    /// <summary>Queue status forced while the profile is active (0: none).</summary>
    public int ForceQueueStatus { get => Get<int>(); set => Set(value); }

    /// <summary>Ring group calls do not ring while the profile is active.</summary>
    public bool DisableRingGroupCalls { get => Get<bool>(); set => Set(value); }

    public AvailableRouting AvailableRoute => GetChild<AvailableRouting>();

    public AwayRouting AwayRoute => GetChild<AwayRouting>();
}
