/*
 * Holds a configured storage location with its credentials and sorts the location string into a
 * backend kind, by prefix or by exact keyword. GetFileSystemType drives both backend selection and
 * GetRootPath. GetRootPath turns the same string into the root a backend works under: a bucket
 * name, a URL path or a full local directory. Everything hinges on FtpPath; the other properties
 * only carry credentials and SharePoint details.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace _BRIVOLIA.Filesystem
{
    public class LocationSettings
    {
        /// <summary>
        /// ftp://name:password@ip/path, sftp://name:password@ip/path or c:\filelocation\
        /// </summary>
        public string FtpPath { get; set; }
        /// <summary> SMB share path in UNC format: //servername/sharename/path
        /// </summary>
        public string Server { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Full path to service key JSON file, used for GBFilesystem
        /// </summary>
        public string KeyFullPath { get; set; }
        public string SharepointCertPath { get; set; }
        public string SharepointCertPassword { get; set; }
        /// <summary>
        /// Sharepoint app client Id
        /// </summary>
        public string SharepointAppUid { get; set; }
        /// <summary>
        /// name/GUID of the drive in sharepoint
        /// </summary>
        public string Drive { get; set; }
        /// <summary>
        /// SHarepoint tenant
        /// </summary>
        public string Tenant { get; set; }
        /// <summary>
        /// Type of sharepoint authentication used
        /// </summary>
        public SharepointAuthType SharepointAuthType { get; set; }


        /// <summary>
        /// FTP_Path is used to determine the type of file system based on the contents of the string
        /// <para>URL starts with ftp:// - FTP Filesystem</para>
        /// <para>URL starts with sftp:// - SFTP Filesystem</para>
        /// <para>URL is equal to 'GoogleDrive' - GoogleDrive</para>
        /// <para>URL is equal to 'GoogleBucket' - Google Buckets</para>
        /// <para>URL starts with "\\\\" or "//" - Network Share</para>
        /// <para>URL is equal to 'SharePoint' - SharePoint</para>
        /// <para>URL is any other - Local Filesystem</para>
        /// </summary>
        /// <returns>FileSystemType enum value corresponding to the URL</returns>
        public FileSystemType GetFileSystemType()
        {
            // FtpPath must be set, because a null value throws here. Checks run in order and the
            // first match wins, so the share check must stay before the Local fallback: a path
            // such as //srv/rec is also rooted.
            var url = FtpPath;
            if (url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
            {
                return FileSystemType.Ftp;
            }

            if (url.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase))
            {
                return FileSystemType.Sftp;
            }

            // Keywords are whole-string, case-insensitive matches, so 'googlebucket' matches but
            // 'GoogleBucket/rec' falls through to Local.
            if (url.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase))
            {
                return FileSystemType.GoogleDrive;
            }

            if (url.StartsWith(@"//", StringComparison.OrdinalIgnoreCase) || url.StartsWith(@"\\"))
            {
                return FileSystemType.NetworkShare;
            }

            if (url.Equals("SharePoint", StringComparison.OrdinalIgnoreCase))
            {
                return FileSystemType.SharePoint;
            }

            if (url.Equals("GoogleBucket", StringComparison.OrdinalIgnoreCase))
            {
                return FileSystemType.GoogleBucket;
            }

            // Relative names such as recordings also end up Local, and GetRootPath later resolves
            // them against the working directory.
            if (IsWindowsAbsolutePath(url) || Path.IsPathRooted(url))
            {
                return FileSystemType.Local;
            }

            return FileSystemType.Local; // For Linux-style paths (e.g. "/home/recordings")
        }

        /// <summary>
        /// Detects Windows absolute paths whatever the host OS, since Path.IsPathRooted on Linux
        /// does not treat C:\ as rooted. The drive form needs a separator after the colon: C:\rec
        /// and C:/rec match, but C:rec does not.
        /// </summary>
        public static bool IsWindowsAbsolutePath(string path)
        {
            // Drive-based: C:\ or C:/
            if (Regex.IsMatch(path, @"^[a-zA-Z]:[\\/]"))
                return true;

            // UNC path: \\server\share
            if (path.StartsWith(@"\\"))
                return true;

            return false;
        }

        public string GetRootPath()
        {
            try
            {
                var fsType = GetFileSystemType();
                if (fsType == FileSystemType.GoogleBucket)
                {
                    // Takes the text after the first bucketName= up to the next semicolon; when
                    // there is no such key, the whole FtpPath is returned.
                    MatchCollection matches = Regex.Matches(FtpPath, @"(?<=bucketName=)[^;]+");
                    return matches.Count > 0 ? matches[0].Value : FtpPath;
                }
                if (fsType == FileSystemType.Sftp)
                    return new Uri(FtpPath).AbsolutePath;
                
                if (fsType == FileSystemType.Ftp)
                    return new Uri(FtpPath).AbsolutePath;

                // A relative value is resolved against the current working directory, so
                // recordings becomes an absolute path under it.
                if (fsType == FileSystemType.Local)
                    return new DirectoryInfo(FtpPath).FullName;

                // Share paths and the SharePoint and GoogleDrive keywords are returned unchanged.
                return FtpPath;
            }
            catch (Exception)
            {
                // Any parse failure, such as a malformed URL, invalid path characters or a null
                // FtpPath, falls back to the raw FtpPath.
                return FtpPath;
            }
        }
    }

    public enum SharepointAuthType
    {
        ClientIdAndSecret,
        ClientIdAndCertificate
    }
}
