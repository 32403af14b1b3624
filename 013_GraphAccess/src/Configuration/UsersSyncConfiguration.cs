/*
 * Decides per user principal name whether a user or mailbox is synchronised, using an all,
 * blacklist or whitelist mode over a case-insensitive set.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ExtensionUtils;
using GenericUtilsNet;

namespace Graph.Access.Configuration;

public class UsersSyncConfiguration : IEmailConfiguration
{
    [Required]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public HashSet<string> SelectedUsers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [Required] public SyncType SyncType { get; set; }

    [Required] public bool IsEnabled { get; set; }

    public override bool Equals(object? obj)
    {
        return obj is UsersSyncConfiguration p && Equals(p);
    }

    public bool Equals(UsersSyncConfiguration p)
    {
        return IsEnabled == p.IsEnabled && SyncType == p.SyncType
               && CollectionEquals.EqualsInvariantOrder(SelectedUsers, p.SelectedUsers);
    }

    public override int GetHashCode() => SelectedUsers.GetHashCode();

    public bool IsUserPrincipalNameEnabled(string upn)
    {
        // Disabled settings or a blank name always give false, whatever the mode.
        if (!IsEnabled || string.IsNullOrWhiteSpace(upn))
        {
            return false;
        }
        return SyncType switch
        {
            SyncType.SyncAllUsers => true,
            SyncType.SyncAllUsersExceptSelected => !SelectedUsers.Contains(upn),
            SyncType.SyncSelected => SelectedUsers.Contains(upn),
            _ => false
        };
    }
}
