// Stand-in for the configuration object model: IPhoneSystem members of area DNs (see PhoneSystem.DNs.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    DN GetDNByNumber(string number);

    Group GetGroupByName(string name);

    DN[] GetDN();

    ExternalLine[] GetExternalLines();

    OutboundRule[] GetOutboundRules();

    Tenant GetTenant();

    CommonRightsCache.RightsDescriptor GetRights(GroupMember member);

    RuleHoursType GetRuleHourTypeByType(RuleHoursType type);
}
