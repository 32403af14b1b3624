// Stand-in for the configuration object model: IPhoneSystem members of area DNs (see PhoneSystem.DNs.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    DN GetDNByNumber(string number);

    ActiveConnection[] GetCallParticipants(int callId);

    ActiveConnection[] GetCallParticipants(ActiveConnection connection);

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

    Tenant GetTenant();

    CommonRightsCache.RightsDescriptor GetRights(GroupMember member);

    RuleHoursType GetRuleHourTypeByType(RuleHoursType type);

    RuleCondition GetRuleConditionByType(RuleConditionType type);

    RuleCallType GetRuleCallTypeByType(RuleCallTypeType type);

    ParkExtension[] GetParkExtensions();

    RoutePoint[] GetRoutePoints();

    DeviceInfo[] GetDetectedDevices();

    Dictionary<int, ActiveConnection[]> GetActiveConnectionsByCallID();
}
