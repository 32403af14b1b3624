/*
 * Treats a Microsoft 365 configuration as set up only when both the tenant and public application
 * IDs are non-blank.
 */
using Graph.Access.Configuration;

namespace Integration.Microsoft365.Storing;

internal static class Microsoft365ConfigurationExtensions
{
    public static bool IsConfigured(this Microsoft365Configuration config)
    {
        return !string.IsNullOrWhiteSpace(config.TenantId)
        && !string.IsNullOrWhiteSpace(config.Public.ApplicationId);
    }
}
