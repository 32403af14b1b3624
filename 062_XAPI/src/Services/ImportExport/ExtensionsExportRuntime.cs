/*
 * Builds a map from each DN to the set of DID numbers whose inbound rules forward to it, for use
 * when exporting extensions.
 */
using System.Linq;
using ConfigurationManagementModel;
using DN = SOLLAVEX.Configuration.DN;
using _BRIVOLIA.Configuration.Services.Extensions;

namespace XAPI.Services.ImportExport
{
    public class ExtensionsExportRuntime
    {
        public ExtensionsExportRuntime(SOLLAVEX.Configuration.IPhoneSystem ps)
        {
            // Only DID rules count, and both the in-office and out-of-office destinations are
            // added. For example, a rule with Data "5551000" that goes to extension 101 in office
            // and to a group out of office gives InboundRules[101] = {"5551000"}.
            InboundRules = PhoneSystemExtension.GetInboundRules(ps)
                .Where(rule => rule.RuleType() == TypeOfInboundRule.Did)
                .Aggregate(
                    new System.Collections.Generic.Dictionary<DN, System.Collections.Generic.ISet<string>>(),
                    (acc, rule) =>
                    {
                        var inOffice = GetForwardingDn(rule.InOffice());
                        if (inOffice != null) AddDn(acc, inOffice, rule);

                        var outOffice = GetForwardingDn(rule.OutOfOffice());
                        if (outOffice != null) AddDn(acc, outOffice, rule);
                        return acc;
                    }
                );
        }

        public System.Collections.Generic.Dictionary<DN, System.Collections.Generic.ISet<string>> InboundRules { get; }

        private static DN GetForwardingDn(SOLLAVEX.Configuration.DestinationStruct dest) =>
            dest.Internal == null || dest.Internal is SOLLAVEX.Configuration.Group ? null : (DN)dest.Internal;

        private static void AddDn(System.Collections.Generic.Dictionary<DN, System.Collections.Generic.ISet<string>> acc, DN dn, SOLLAVEX.Configuration.ExternalLineRule rule)
        {
            // Creates the set the first time a DN is seen; the HashSet keeps a number listed once
            // even when both destinations point to the same DN.
            var set = acc.TryGetValue(dn, out var existing) ? existing : acc[dn] = new System.Collections.Generic.HashSet<string>();
            set.Add(rule.Data);
        }
    }
}
