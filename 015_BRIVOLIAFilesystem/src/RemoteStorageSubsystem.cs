/*
 * Subsystem identifiers with explicit values from 0 through 8. The names form the names of the
 * per-subsystem parameters (REC_REMOTE_FOLDER and so on).
 */
namespace _BRIVOLIA.Filesystem
{
    public enum RemoteStorageSubsystem
    {
        REC = 0,
        VMAIL = 1,
        FAX = 2,
        CHAT = 3,
        BACKUP = 4,
        // further subsystems some callers name
        Other = 5,
        MobileApp = 6,
        Log = 7,
        Phonebook = 8
    }
}
