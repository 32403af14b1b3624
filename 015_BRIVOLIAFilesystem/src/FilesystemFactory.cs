/*
 * Turns LocationSettings into a concrete backend by switching on the kind that GetFileSystemType
 * reports. SharePoint, Google bucket and FTP backends come from injected delegates, so whoever
 * registers those delegates supplies their dependencies. SFTP, SMB share and local backends are
 * constructed directly, and the SMB one receives this factory's logger.
 */
using _BRIVOLIA.Filesystem.FTP;
using _BRIVOLIA.Filesystem.GoogleBuckets;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Filesystem.SFTP;
using _BRIVOLIA.Filesystem.Samba.Smb2;
using _BRIVOLIA.Filesystem.SharePoint;
using Microsoft.Extensions.Logging;
using System;

namespace _BRIVOLIA.Filesystem
{
    internal class FilesystemFactory : IFilesystemFactory
    {
        readonly Func<LocationSettings, SharePointFileSystem> sharePointFactory;
        readonly Func<LocationSettings, GbFileSystem> gbFactory;
        readonly Func<LocationSettings, FtpFilesystem> ftpFactory;

        readonly ILogger<FilesystemFactory> logger;
        /// <summary>
        /// All three delegates and the logger are stored as given; none of them is checked for
        /// null.
        /// </summary>
        public FilesystemFactory(Func<LocationSettings, SharePointFileSystem> sharePointFactory, Func<LocationSettings, GbFileSystem> gbFactory,
             Func<LocationSettings, FtpFilesystem> ftpFactory, ILogger<FilesystemFactory> logger )
        {
            this.sharePointFactory = sharePointFactory;
            this.gbFactory = gbFactory;
            this.ftpFactory = ftpFactory;
            this.logger = logger;
        }

        /// <summary>
        /// Creates a filesystem object of the specified type
        /// </summary>
        /// <returns>IFilesystem object for immediate use</returns>

        public IFilesystem CreateFileSystem(LocationSettings settings)
        {
            // SharePoint goes to its delegate here, before Create is called, because Create has no
            // way to build it.
            if (settings.GetFileSystemType() == FileSystemType.SharePoint)
            {
                return sharePointFactory(settings);
            }

            return Create(logger, settings);
        }

        private IFilesystem Create(ILogger logger, LocationSettings settings)
        {
            var type= settings.GetFileSystemType();
            if (type == FileSystemType.Ftp)
            {
                if (settings.FtpPath.StartsWith("sftp", StringComparison.OrdinalIgnoreCase))
                    return new SftpFileSystem(settings);
                else
                     return  ftpFactory(settings);
            }
            else if (type == FileSystemType.GoogleDrive)
                throw new NotSupportedException();
            else if (type == FileSystemType.NetworkShare)
                return new Smb2FileSystem(logger, settings);
            else if (type == FileSystemType.Sftp)
                return new SftpFileSystem(settings);
            else if (type == FileSystemType.GoogleBucket)
                return gbFactory(settings);
            else if (type == FileSystemType.SharePoint)
                throw new Exception("Please use dependecy injection");
            else
                return new LocalFilesystem();
        }
    }
}
