/*
 * Storage back-end kinds. Members after Local are numbered 1 onward in declaration order, so
 * inserting one shifts those after it.
 */
namespace _BRIVOLIA.Filesystem
{
    public enum FileSystemType
    {
        Local = 0,
        Ftp,
        GoogleDrive,
        NetworkShare,
        Logs,
        Sftp,
        GoogleBucket,
        SharePoint
    }
}
