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
        SharePoint,
        // a local folder of a container install, listed like Local
        Docker,
        // other names callers use for the kinds above (the stored value is the number)
        Smb = NetworkShare,
        GoogleCloud = GoogleBucket,
        GoogleCloudBucket = GoogleBucket,
        Google = GoogleBucket
    }
}
