/*
 * User sync scope choices; zero, the default, syncs all users.
 */
namespace ExtensionUtils
{
    public enum SyncType
    {
        SyncAllUsers = 0,
        SyncAllUsersExceptSelected = 1,
        SyncSelected = 2
    }
}
