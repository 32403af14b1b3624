/*
 * Checks a user's assigned license plans: Exchange is found by its service name and the other plan
 * by the fixed ID in TeamsPhonesystemGuid, and either counts as provisioned when a matching plan's
 * capability status is Enabled or Warning, ignoring case.
 */
using Microsoft.Graph.Models;

namespace Integration.Microsoft365;

internal static class LicenseUtils
{
    /// <summary>
    /// An empty plan list gives false, and any other status, including null, doesn't count.
    /// </summary>
    public static bool IfExchangeProvisioned(IEnumerable<AssignedPlan> plans)
        => plans.Any(plan => string.Equals(
                plan.Service,
                "exchange",
                StringComparison.OrdinalIgnoreCase
            ) &&
            (
                string.Equals(plan.CapabilityStatus, "Enabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(plan.CapabilityStatus, "Warning", StringComparison.OrdinalIgnoreCase)
            )
        );

    public static bool IfTeamsProvisioned(IEnumerable<AssignedPlan> plans)
        => plans.Any(plan => plan.ServicePlanId == TeamsPhonesystemGuid &&
                             (
                                 string.Equals(plan.CapabilityStatus, "Enabled", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(plan.CapabilityStatus, "Warning", StringComparison.OrdinalIgnoreCase)
                             )
        );

    private static readonly Guid TeamsPhonesystemGuid = new("4828c8ec-dc2e-4779-b502-87ac9ce28ab7");
}
