/*
 * User sync scope choices; zero, the default, syncs all users.
 */
namespace ExtensionUtils
{
    public enum SyncType
    {
        SyncAllUsers = 0,
        SyncAllUsersExceptSelected = 1,
        SyncSelected = 2,

        // the older Google configuration's kinds: nothing synchronized, the listed numbers skipped
        NoSync = 3,
        SkipNumbers = 4
    }
}
