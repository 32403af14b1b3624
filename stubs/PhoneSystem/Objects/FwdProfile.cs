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

    /// <summary>Queue status forced while the profile is active (QueueStatusCodeType: -1 none, 0 logged out, 1 logged in).</summary>
    public int ForceQueueStatus { get => Get<int?>() ?? -1; set => Set(value); }

    /// <summary>Ring group calls do not ring while the profile is active.</summary>
    public bool DisableRingGroupCalls { get => Get<bool>(); set => Set(value); }

    /// <summary>Seconds a call rings before the no-answer route (null: the default).</summary>
    public int? NoAnswerTimeout { get => Get<int?>(); set => Set(value); }

    /// <summary>Queue log-in state the profile forces on the agent (the values of ForceQueueStatus).</summary>
    public enum QueueStatusCodeType
    {
        qscNone = -1,
        qscLogout = 0,
        qscLogin = 1,
    }

    public BusyDetectionType BusyDetection { get => Get<BusyDetectionType>(); set => Set(value); }

    /// <summary>
    /// Where a call of the condition goes now: an available profile routes by its no-answer,
    /// busy or not-registered destination; an away profile by its external-call destination
    /// (out of office hours when <paramref name="hours"/> is not active). Null when none is set.
    /// </summary>
    public Destination GetCurrentDestination(DateTime now, RuleCallTypeType callType, Schedule hours, RuleConditionType condition)
    {
        DestinationStruct d;
        if (TypeOfRouting == RoutingType.AvailableRouting)
        {
            var byType = condition == RuleConditionType.NoAnswer || condition == RuleConditionType.rtAlways ? AvailableRoute.NoAnswer : AvailableRoute.Busy;
            d = callType == RuleCallTypeType.ctInternal ? byType.Internal : byType.AllCalls;
        }
        else
        {
            var route = callType == RuleCallTypeType.ctInternal ? AwayRoute.Internal : AwayRoute.External;
            d = hours != null && !hours.IsActiveTime(now) ? route.OutOfOfficeHours : route.AllHours;
        }
        if (d.To == DestinationType.Unknown || d.To == DestinationType.None) return null;
        var result = new Destination();
        result.CopyFrom(d);
        return result;
    }

    public AvailableRouting AvailableRoute => GetChild<AvailableRouting>();

    public AwayRouting AwayRoute => GetChild<AwayRouting>();

    public string CustomName { get => Get<string>(); set => Set(value); }

    public string CustomMessage { get => Get<string>(); set => Set(value); }
}
