// Stand-in for the configuration object model: IPhoneSystem members of area DNs (see PhoneSystem.DNs.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    DN GetDNByNumber(string number);

    ActiveConnection[] GetCallParticipants(int callId);

    ActiveConnection[] GetCallParticipants(ActiveConnection connection);

    OMCallCollector CallStorage { get; }

    Group GetGroupByName(string name);

    DN[] GetDN();

    Extension[] GetExtensions();

    Queue[] GetQueues();

    RingGroup[] GetRingGroups();

    IVR[] GetIVRs();

    ConferencePlaceExtension[] GetConferencePlaceExtensions();

    /// <summary>The groups (departments) of extensions.</summary>
    Group[] GetExtensionGroups();

    ExternalLine[] GetExternalLines();

    OutboundRule[] GetOutboundRules();

    /// <summary>The outbound rules; the emergency ones (named EM_No_...) only when <paramref name="includeEmergency"/>.</summary>
    OutboundRule[] GetOutboundRules(bool includeEmergency);

    Tenant GetTenant();

    CommonRightsCache.RightsDescriptor GetRights(GroupMember member);

    RuleHoursType GetRuleHourTypeByType(RuleHoursType type);

    RuleCondition GetRuleConditionByType(RuleConditionType type);

    RuleCallType GetRuleCallTypeByType(RuleCallTypeType type);

    ParkExtension[] GetParkExtensions();

    RoutePoint[] GetRoutePoints();

    DeviceInfo[] GetDetectedDevices();

    Dictionary<int, ActiveConnection[]> GetActiveConnectionsByCallID();
    /// <summary>All call legs.</summary>
    ActiveConnection[] GetActiveConnections();
    /// <summary>The memberships of the DNs in <paramref name="group"/>.</summary>
    GroupMember[] GetDNsByGroup(Group group);

    /// <summary>The group every DN belongs to when no other group has it.</summary>
    Group RootGroup();

    /// <summary>The forwarding profiles a new extension gets.</summary>
    FwdProfile[] DefaultProfiles { get; }
}
