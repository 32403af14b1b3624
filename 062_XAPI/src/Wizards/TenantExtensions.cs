/*
 * Builds per-tenant prompt locations: a tenant with a group uses a Custom folder named by the
 * group number, and any other tenant gets the system-wide path or the bare file name.
 */
using ConfigurationManagementModel;
using ExtensionUtils.Tenants;
using System.IO;
using SOLLAVEX.Configuration;

namespace XAPI.Wizards;

internal static class TenantExtensions
{
    /// <summary>
    /// Null or empty filename gives an empty string; backslashes become forward slashes, so group
    /// 100 and greeting.wav give Custom/100/greeting.wav on any OS.
    /// </summary>
    public static string RelPromptPath(this ITenant tenant, IPhoneSystem phoneSystem, string filename)
    {
        if (string.IsNullOrEmpty(filename))
            return string.Empty;

        if (tenant.MyGroup is not { } group)
            return filename;
        return Path.Combine("Custom", @group.Number, filename).Replace('\\', '/');

    }

    public static string GetPromptsPath(this ITenant tenant, IPhoneSystem phoneSystem)
    {
        if (tenant.MyGroup is not { } group)
            return phoneSystem.GetPromptsPath();
        return group.GetCustomPromptsPath(phoneSystem);
    }
}
