// Stand-in for the configuration object model: lookups of DNs, lines, rules, the tenant and the
// rights of group members.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    /// <summary>The legs of the call in progress.</summary>
    public ActiveConnection[] GetCallParticipants(int callId) => GetAll<ActiveConnection>().Where(c => c.CallID == callId).ToArray();

    /// <summary>The legs of the connection's call.</summary>
    public ActiveConnection[] GetCallParticipants(ActiveConnection connection) => GetCallParticipants(connection.CallID);

    private OMCallCollector callStorage;

    /// <summary>The collector of the live calls, built from the legs in the store.</summary>
    public OMCallCollector CallStorage => callStorage ??= new OMCallCollector(this);

    public DN GetDNByNumber(string number) =>
        number == null ? null : Store.Query<DN>(this, d => (string)d["Number"] == number).FirstOrDefault();

    public DN[] GetDN() => GetAll<DN>();

    public Extension[] GetExtensions() => GetAll<Extension>();

    public Queue[] GetQueues() => GetAll<Queue>();

    public RingGroup[] GetRingGroups() => GetAll<RingGroup>();

    public IVR[] GetIVRs() => GetAll<IVR>();

    public ConferencePlaceExtension[] GetConferencePlaceExtensions() => GetAll<ConferencePlaceExtension>();

    public Group[] GetExtensionGroups() => GetAll<Group>();

    public Group GetGroupByName(string name) =>
        name == null ? null : Store.Query<Group>(this, g => (string)g["Name"] == name).FirstOrDefault();

    public ExternalLine[] GetExternalLines() => GetAll<ExternalLine>();

    public OutboundRule[] GetOutboundRules() => GetAll<OutboundRule>();

    public OutboundRule[] GetOutboundRules(bool includeEmergency) =>
        includeEmergency ? GetOutboundRules() : GetOutboundRules().Where(r => r.Name?.StartsWith("EM_No_", StringComparison.Ordinal) != true).ToArray();

    /// <summary>The tenant; made on first use.</summary>
    public Tenant GetTenant()
    {
        var tenant = GetAll<Tenant>().FirstOrDefault();
        if (tenant != null) return tenant;
        lock (RootSync)
        {
            tenant = GetAll<Tenant>().FirstOrDefault();
            if (tenant == null)
            {
                tenant = New<Tenant>();
                tenant.Name = "DEFAULT";
                tenant.Save();
            }
        }
        return tenant;
    }

    /// <summary>Rights of the member's role as its group defines them, with the member's own overrides.</summary>
    public CommonRightsCache.RightsDescriptor GetRights(GroupMember member)
    {
        var own = CommonRightsCache.RightsDescriptor.Parse(member.RoleTag);
        if (own.Invalid) return own;
        var roleData = member.Group?.Roles.FirstOrDefault(r => r.Name == own.rolename)?.RightsData;
        return own.Over(roleData == null ? null : CommonRightsCache.RightsDescriptor.Parse(roleData));
    }

    /// <summary>The schedule kind to use for hours of the given kind.</summary>
    public RuleHoursType GetRuleHourTypeByType(RuleHoursType type) => type;

    public RuleCondition GetRuleConditionByType(RuleConditionType type) => new() { Type = type };

    public RuleCallType GetRuleCallTypeByType(RuleCallTypeType type) => new(type);

    public ParkExtension[] GetParkExtensions() => GetAll<ParkExtension>();

    public RoutePoint[] GetRoutePoints() => GetAll<RoutePoint>();

    /// <summary>Devices seen on the network asking for provisioning.</summary>
    public DeviceInfo[] GetDetectedDevices() => GetAll<DeviceInfo>();

    /// <summary>The active connections by the call they belong to.</summary>
    public ActiveConnection[] GetActiveConnections() => GetAll<ActiveConnection>();

    public Dictionary<int, ActiveConnection[]> GetActiveConnectionsByCallID() =>
        GetAll<ActiveConnection>().GroupBy(c => c.CallID).ToDictionary(g => g.Key, g => g.ToArray());
    public GroupMember[] GetDNsByGroup(Group group) => group?.GroupMembers ?? [];

    public Group RootGroup() => GetGroupByName("__DEFAULT__");

    public FwdProfile[] DefaultProfiles => GetTenant().CreateExtension(null).FwdProfiles;
}
