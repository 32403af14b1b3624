/*
 * Reads a group's tenant setting, a raw string that the tenant service parses as JSON.
 */
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Startup;

static class GroupExtensions
{
    public const string TenantConfigPropertyName = "MICROSOFT365_TENANT";

    public static string GetTenantConfiguration(this Group group)
    {
        return group.GetPropertyValue(TenantConfigPropertyName);
    }
}
