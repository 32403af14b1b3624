/*
 * Gives the JSON shape of a group's tenant setting; a blank Tenant means no sync.
 */
namespace Integration.Microsoft365.Startup;

public class Microsoft365TenantConfiguration
{
    public string? Tenant { get; set; }
}
