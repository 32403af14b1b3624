/*
 * Extension methods that read an external line rule's hours type, whether its condition is DID or
 * CID, and where it forwards calls in and out of office hours.
 */
using System;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Configuration.Services.Extensions
{
    public static class InboundRuleExtensions
    {
        public static RuleHoursType HoursType(this ExternalLineRule rule) => ((ICalendarHolder)rule).Hours.HoursType.Type;

        /// <summary>
        /// Any condition type other than DID or CID gives null, so callers must handle that case.
        /// </summary>
        public static TypeOfInboundRule? RuleType(this ExternalLineRule rule) => rule.Conditions.Condition.Type switch
        {
            RuleConditionType.DID => TypeOfInboundRule.DID,
            RuleConditionType.CID => TypeOfInboundRule.CID,
            _ => null
        };

        public static DestinationStruct InOffice(this ExternalLineRule rule) => rule.ForwardDestinations.OfficeHoursDestination;

        /// <summary>
        /// For an AlwaysOpen rule the office-hours destination is returned and the stored
        /// out-of-office destination is ignored.
        /// </summary>
        public static DestinationStruct OutOfOffice(this ExternalLineRule rule) => rule.HoursType() == RuleHoursType.AlwaysOpen ?
            rule.InOffice() : rule.ForwardDestinations.OutOfOfficeHoursDestination;
    }
}
