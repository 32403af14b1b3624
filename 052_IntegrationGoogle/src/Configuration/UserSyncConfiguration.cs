/*
 * Holds the user-sync switches and decides for each user id whether it gets synced, combining the
 * master switch with a full, blacklist or whitelist mode over a case-insensitive set of ids.
 */
using _BRIVOLIA.ExtensionUtils;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Integration.Google.Configuration;

public record UserSyncConfiguration
{
    [Required]
    public bool IsEnabled { get; set; }
    [Required]
    public ExtensionUtils.SyncType SyncType { get; set; } = ExtensionUtils.SyncType.SyncAllUsersExceptSelected;
    /// <summary>
    /// Populate makes deserialization add into the existing set, so the case-insensitive comparer
    /// set here survives instead of being replaced by a default set.
    /// </summary>
    [Required]
    [JsonObjectCreationHandling( JsonObjectCreationHandling.Populate )]
    public HashSet<string> SelectedUsers { get; set; } = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
    [Required]
    public bool IsSyncDepartments { get; set; }
    [Required]
    public bool IsSyncPhoto { get; set; }
    [Required]
    public bool IsSyncPersonalContacts { get; set; }
    [Required]
    public bool UseCalendarEventsAsPresence { get; set; }
    [Required]
    public string StartingExtensionNumber {  get; set; } = string.Empty;

    public bool IsUserEnabledToSync( string userId )
    {
        if( !IsEnabled || string.IsNullOrWhiteSpace( userId ) ) return false;

        // Example: WhiteList with a set holding "U1" accepts "u1", BlackList with the same set
        // rejects it, and an unknown mode rejects everyone.
        return SyncType switch
        {
            ExtensionUtils.SyncType.SyncAllUsers => true,
            ExtensionUtils.SyncType.SyncAllUsersExceptSelected => !SelectedUsers.Contains( userId ),
            ExtensionUtils.SyncType.SyncSelected => SelectedUsers.Contains( userId ),
            _ => false
        };
    }
}
