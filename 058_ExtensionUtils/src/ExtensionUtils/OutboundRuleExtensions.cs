/*
 * Marks an outbound rule as emergency when its name starts with EM_No_, compared ordinally.
 */
using System;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public static class OutboundRuleExtensions
    {
        public static bool IsEmergencyRule(this OutboundRule rule)
        {
            return rule.Name.StartsWith("EM_No_", StringComparison.Ordinal);
        }
    }
}
