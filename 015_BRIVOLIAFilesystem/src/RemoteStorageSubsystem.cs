/*
 * Subsystem identifiers with explicit values from 0 through 4.
 */
namespace _BRIVOLIA.Filesystem
{
    public enum RemoteStorageSubsystem
    {
        REC = 0,
        VMAIL = 1,
        FAX = 2,
        CHAT = 3,
        BACKUP = 4
    }
}
