using _BRIVOLIA.Filesystem;
using GenericUtilsNet;
using System;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.BackupRestore.Helpers
{
    /// <summary>
    /// Encapsulates the properties used for saving and opening backup files.
    /// </summary>
    public class BackupRepositorySettings
    {
        /// <summary>
        /// The location settings used to save/open the backup.
        /// </summary>
        public LocationSettings Location { get; private set; } = new LocationSettings();

        /// <summary>
        /// The date/time that the last backup was saved on.
        /// </summary>
        public DateTimeOffset? LastBackupDateTime { get; set; }

        /// <summary>
        /// The backup's folder.
        /// </summary>
        private string? RemoteFolder { get; set; }

        /// <summary>
        /// The file system instance used to access the backups.
        /// </summary>
        private IFilesystem? FileSystem { get; set; }
       
        /// <summary>
        /// Loads the backup's repository configuration (current) from the phone system's parameters. 
        /// </summary>
        /// <param name="phoneSystem">The phone system instance to load the parameters from.</param>
        /// <param name="localOnly">Whether to use remotes or force local for backups.</param>
        /// <param name="filesystemFactory">The filesystem factory used to create filesystem instances. If not supplied no filesystem is set.</param>
        /// <returns>A <see cref="BackupRepositorySettings"/> instance.</returns>
        public static BackupRepositorySettings Read(IPhoneSystem phoneSystem, bool localOnly = false, IFilesystemFactory? filesystemFactory = null)
        {
            if (!localOnly)
                localOnly = !RemoteStorageService.IsEnabled(phoneSystem, RemoteStorageSubsystem.BACKUP);

            var rc = new BackupRepositorySettings()
            {
                Location = LocationSettings.Read(phoneSystem, localOnly),
                LastBackupDateTime = GetLastBackupDateTime(phoneSystem),
                RemoteFolder = localOnly ? null : RemoteStorageService.GetFolder(phoneSystem, RemoteStorageSubsystem.BACKUP)
            };

            if (filesystemFactory is not null)
                rc.FileSystem = filesystemFactory.CreateFileSystem(rc.Location);

            return rc;
        }

        /// <summary>
        /// Get's the date of the last backup.
        /// </summary>
        /// <param name="phoneSystem">The phone system to get the value from.</param>
        /// <returns>A <see cref="DateTimeOffset"/> instance or null if there has been no previous backup run.</returns>
        public static DateTimeOffset? GetLastBackupDateTime(IPhoneSystem phoneSystem)
        {
            if (DateTimeOffset.TryParse(phoneSystem.GetParameterValue(ParameterDefinitions.BackupLastDateTime.Name), out var asDateTimeOffset))
            {
                return asDateTimeOffset;
            }
            return null;
        }

        /// <summary>
        /// Writes the current <see cref="LastBackupDateTime"/> value to <paramref name="phoneSystem"/>
        /// </summary>
        /// <param name="phoneSystem">The phone system to write to.</param>
        /// <param name="lastBackupDate">The new date/time value to write to the phone system.</param>
        public void WriteLastBackupDate(IPhoneSystem phoneSystem, DateTimeOffset? lastBackupDate)
        {
            LastBackupDateTime = lastBackupDate;
            phoneSystem.SetParameter(ParameterDefinitions.BackupLastDateTime.Name, LastBackupDateTime?.ToString("O") ?? string.Empty);
        }

        public IFilesystem GetFileSystem()
        {
            if (FileSystem == null)
                throw new InvalidOperationException("FileSystem not set!");
            return FileSystem;
        }

        public string GetFullPath()
        {
            if (FileSystem == null)
                throw new InvalidOperationException("FileSystem not set!");

            var fullPath = Location.ActualPath;
            if (Location.Remote && !string.IsNullOrEmpty(RemoteFolder) && RemoteFolder != "/")
            {
                fullPath = FileSystem.Combine(fullPath, RemoteFolder);
            }
            return fullPath;
        }

        public string GetFullBackupName(string file, bool zip = true)
        {
            if (FileSystem == null)
                throw new InvalidOperationException("FileSystem not set!");
            if (zip && !file.EndsWith(".zip", StringComparison.Ordinal))
                file += ".zip";
            return FileSystem.Combine(GetFullPath(), file);
        }

        /// <summary>
        /// For remote locations, checks if the backup folder exists and creates it if it does not exist.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the operation.</returns> 
        public async Task CreateSubFolderAsync()
        {
            if (!Location.Remote)
                return;

            var currpath = FileSystem.Combine(Location.ActualPath, RemoteFolder ?? "");
            if (!await FileSystem.ValidatePath(currpath, CancellationToken.None))
            {
                var f = FileSystem.OpenFolder(Location.ActualPath);
                await f.CreateSubfolderAsync(RemoteFolder ?? "", CancellationToken.None);
            }
        }
    }
}
