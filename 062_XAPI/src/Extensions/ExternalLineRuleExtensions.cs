/*
 * Reads and writes a trunk's number-based (DID) routing rules. ForwardRuleToDN points every time
 * slot of a rule at one DN. The query helpers treat a rule as routed to a DN only when its
 * condition is Number and its office-hours destination is internal.
 */
using SOLLAVEX.Configuration;

namespace XAPI.Extensions;

internal static class ExternalLineRuleExtensions
{
    public static IEnumerable<ExternalLineRule> GetRuleRoutedToDN(this ExternalLineRule[] rules, DN dn)
    {
        return rules.Where(rule => rule.IsRuleRoutedToDN(dn));
    }

    public static void ForwardRuleToDN(this ExternalLineRule rule, DN dn)
    {
        // One DestinationStruct instance is assigned to all three slots.
        var destinationStruct = new DestinationStruct(dn);
        rule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours = true;
        rule.ForwardDestinations.OfficeHoursDestination = destinationStruct;
        rule.ForwardDestinations.OutOfOfficeHoursDestination = destinationStruct;
        rule.ForwardDestinations.HolidaysDestination = destinationStruct;
    }

    public static bool IsRuleRoutedToDN(this ExternalLineRule rule, DN dn)
    {
        // Only the office-hours slot is checked, and a null internal DN gives false.
        if (rule.Conditions.Condition.Type is RuleConditionType.Number)
            if (rule.ForwardDestinations.OfficeHoursDestination.Internal?.Equals(dn) ?? false)
                return IsInternalDestination(rule.ForwardDestinations.OfficeHoursDestination.To);
        return false;
    }

    /// <summary>
    /// Returns null when the rule is not a number rule, when it goes to an NA or voicemail
    /// destination, or when it targets a DN of another type.
    /// </summary>
    public static DNType? GetRoutedDN<DNType>(this ExternalLineRule rule) where DNType : DN
    {
        if (rule.Conditions.Condition.Type is RuleConditionType.Number)
        {
            if (IsInternalDestination(rule.ForwardDestinations.OfficeHoursDestination.To))
            {
                var dn = rule.ForwardDestinations.OfficeHoursDestination.Internal;
                if (dn is DNType type)
                    return type;
            }
        }

        return default;
    }

    public static IEnumerable<ExternalLineRule> GetDIDRules(this ExternalLineRule[] rules)
    {
        return rules.Where(rule => rule.Conditions.Condition.Type == RuleConditionType.Number);
    }

    private static bool IsInternalDestination(DestinationType type)
    {
        // Every destination type other than NA and VoiceMail counts as internal.
        return type != DestinationType.NA && type != DestinationType.VoiceMail;
    }

    public static bool IsCallerIdRule(this ExternalLineRule externalLineRule)
    {
        return externalLineRule.Conditions.Condition.Type is RuleConditionType.CallerID;
    }
}
