/*
 * Public settings compared by value: application id, AD user sync and shared-mailbox sync.
 */
using System.ComponentModel.DataAnnotations;

namespace Graph.Access.Configuration;
public class Microsoft365PublicConfigurationV2
{
    public override bool Equals(object? obj)
    {
        return obj is Microsoft365PublicConfigurationV2 p && Equals(p);
    }

    public bool Equals(Microsoft365PublicConfigurationV2 p)
    {
        // The nested objects are compared with their own value-based Equals overloads.
        return ApplicationId == p.ApplicationId && ADUsers.Equals(p.ADUsers) && SharedMailboxesSync.Equals(p.SharedMailboxesSync);
    }

    /// <summary>
    /// Hashes only ApplicationId, which equal instances always share.
    /// </summary>
    public override int GetHashCode() => ApplicationId.GetHashCode();

    [Required] public string ApplicationId { get; set; } = string.Empty;

    [Required] public ADUsersSyncConfiguration ADUsers { get; set; } = new();

    [Required] public UsersSyncConfiguration SharedMailboxesSync { get; set; } = new();
}
