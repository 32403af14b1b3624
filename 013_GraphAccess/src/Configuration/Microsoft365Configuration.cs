/*
 * The whole cloud-suite configuration kept as JSON in the OFFICE365_CONFIG parameter: the tenant
 * id and the public settings, compared by value.
 */
using System.ComponentModel.DataAnnotations;

namespace Graph.Access.Configuration;

public class Microsoft365Configuration
{
    public string TenantId { get; set; } = string.Empty;

    [Required] public Microsoft365PublicConfigurationV2 Public { get; set; } = new();

    /// <summary>
    /// Sign-in needs the application id, and outside multicompany mode also the tenant, because the
    /// sign-in authority is then the tenant's own.
    /// </summary>
    public bool IsSignInConfigured(bool isMulticompany)
    {
        return !string.IsNullOrWhiteSpace(Public.ApplicationId) && (isMulticompany || !string.IsNullOrWhiteSpace(TenantId));
    }

    public override bool Equals(object? obj)
    {
        return obj is Microsoft365Configuration p && Equals(p);
    }

    public bool Equals(Microsoft365Configuration p)
    {
        return TenantId == p.TenantId && Public.Equals(p.Public);
    }

    public override int GetHashCode() => Public.GetHashCode();
}
