/*
 * Filters directory users down to those a sync configuration selects, matching selected names
 * against the dictionary keys regardless of case. Both methods work on a copy, so the caller's
 * dictionary is untouched, and either can rekey its result by user ID.
 */
using System.Diagnostics.CodeAnalysis;
using ExtensionUtils;
using Graph.Access.Configuration;

namespace Integration.Microsoft365.Storing;

public static class UsersSyncConfigurationExtensions
{
    /**
     * Returns common users and admin users combined that should be used for synchronization
     */
    public static IDictionary<string, AzureDirectoryUser> GetUsersToSynchronize(
        this UsersSyncConfiguration pubConfig,
        IDictionary<string, AzureDirectoryUser> existingDirectoryUsers, bool isGetById = false)
    {
        // A disabled configuration yields an empty result whatever the selection holds.
        if (!pubConfig.IsEnabled)
        {
            return new Dictionary<string, AzureDirectoryUser>();
        }

        Dictionary<string, AzureDirectoryUser> mergedUsers =
            new Dictionary<string, AzureDirectoryUser>(existingDirectoryUsers);

        HashSet<string> selectedUsers = new HashSet<string>();
        // Lowercasing both sides makes the match case-insensitive.
        foreach (var selectedUser in pubConfig.SelectedUsers)
        {
            selectedUsers.Add(selectedUser.ToLowerInvariant());
        }

        // With keys A and B and a selection of a: all-except-selected leaves B, selected leaves A
        // and all leaves both.
        switch (pubConfig.SyncType)
        {
            case SyncType.SyncAllUsersExceptSelected:
                // Iterating over a key snapshot lets entries be removed inside the loop.
                foreach (string key in mergedUsers.Keys.ToArray())
                {
                    if (selectedUsers.Contains(key.ToLowerInvariant()))
                    {
                        mergedUsers.Remove(key);
                    }
                }

                break;
            case SyncType.SyncSelected:
                foreach (string key in mergedUsers.Keys.ToArray())
                {
                    if (!selectedUsers.Contains(key.ToLowerInvariant()))
                    {
                        mergedUsers.Remove(key);
                    }
                }

                break;
            case SyncType.SyncAllUsers:
                break;
        }

        if (isGetById)
        {
            // Rekeys the result by directory ID for callers that look users up by ID.
            return mergedUsers.Values.ToDictionary(x => x.Id, y => y);
        }

        return mergedUsers;
    }

    /**
     * Returns combined admin users that should be used for synchronization
     */
    public static IDictionary<string, AzureDirectoryUser> GetAdminUsersToSynchronize(
        this UsersSyncConfiguration pubConfig,
        IDictionary<string, AzureDirectoryUser> existingDirectoryUsers, bool isGetById = false)
    {
        if (!pubConfig.IsEnabled)
        {
            return new Dictionary<string, AzureDirectoryUser>();
        }

        Dictionary<string, AzureDirectoryUser> mergedUsers =
            new Dictionary<string, AzureDirectoryUser>(existingDirectoryUsers);

        HashSet<string> selectedUsers = new HashSet<string>();
        foreach (var selectedUser in pubConfig.SelectedUsers)
        {
            selectedUsers.Add(selectedUser.ToLowerInvariant());
        }

        // Always filters as Include, whatever SyncType says, so an empty selection returns
        // nothing.
        foreach (string key in mergedUsers.Keys.ToArray())
        {
            if (!selectedUsers.Contains(key.ToLowerInvariant()))
            {
                mergedUsers.Remove(key);
            }
        }

        if (isGetById)
        {
            return mergedUsers.Values.ToDictionary(x => x.Id, y => y);
        }

        return mergedUsers;
    }
}
