/*
 * Builds an inbound, office-hours routing rule on a trunk that matches the given number and
 * forwards it to one DN.
 */
using XAPI.Wizards;
using SOLLAVEX.Configuration;

namespace XAPI.Extensions
{
    internal static class ExternalLineExtensions
    {
        public static ExternalLineRule CreateDIDRule(this ExternalLine trunk, IPhoneSystem phoneSystem, DN dn, string did, string routeName)
        {
            var rule = trunk.CreateRoutingRule();
            rule.Data = did;
            rule.RuleName = routeName;
            rule.Conditions.Condition = phoneSystem.GetRuleConditionByType(RuleConditionType.Number);
            rule.Conditions.CallType = phoneSystem.GetRuleCallTypeByType(RuleCallTypeType.Inbound);
            rule.Conditions.Hours = phoneSystem.GetRuleHourTypeByType(RuleHoursType.OfficeHours);
            // The same destination is used for office hours, out of office hours and holidays.
            rule.ForwardRuleToDN(dn);

            return rule;
        }
    }
}
