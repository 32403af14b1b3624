/*
 * Holds one storage target's settings (type, per-type paths and credentials) and keeps them as a
 * single JSON system parameter through Read and Write. Read parses that parameter and falls back
 * to defaults on any failure. It also resets an unusable local path and can force local-only mode,
 * and Remote, ActualPath and GetFileSystemType then answer from the chosen type. Migrate runs only
 * while that parameter is absent: it rebuilds backup and recording-archive settings from their
 * separate parameters and picks one as primary. It then splits remote paths into a shared base and
 * per-subsystem folders with GetCommonLocation, CommonSubpath and AdjustPath, registers folders,
 * enabled state and schedule with RemoteStorageService, and writes the merged settings.
 */
using Google.Api.Gax;
using GenericUtilsNet;
using System;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Filesystem
{
    /// <summary>
    /// One instance is both the stored JSON shape and the working object; Migrate and AdjustPath
    /// change instances in place, so every holder of the same instance sees those changes.
    /// </summary>
    public class LocationSettings
    {
        /// <summary>
        /// Selects which path group below is used; Remote and GetFileSystemType override it when
        /// LocalOnly is set.
        /// </summary>
        public FileSystemType FileSystemType { get; set; }

        public string LocalPath { get; set; } = string.Empty;

        /// <summary>
        /// These scheme-only defaults match the prefixes that GetCommonLocation passes to
        /// CommonSubpath, so a shared part that ends inside the scheme is rejected.
        /// </summary>
        public string FtpPath { get; set; } = "ftp://";
        public string GoogleDrivePath { get; set; } = string.Empty;

        public string FtpUser { get; set; } = string.Empty;
        public string FtpPassword { get; set; } = string.Empty;
        public bool FtpValidateCertificate { get; set; } 

        public string NsPath { get; set; } = "smb://";
        public string NsDomain { get; set; } = string.Empty;
        public string NsUser { get; set; } = string.Empty;
        public string NsPassword { get; set; } = string.Empty;

        public string SftpPath { get; set; } = "sftp://";        
        public string SftpUser { get; set; } = string.Empty;
        public string SftpPassword { get; set; } = string.Empty;
        public string SftpPrivateKey { get; set; } = String.Empty;
        public string SftpPrivateKeyName { get; set; } = String.Empty;

        /// <summary>
        /// GbJson holds a base64-encoded JSON key; SameProjectId decodes it and reads only
        /// project_id from it.
        /// </summary>
        public string GbJson { get; set; } = string.Empty;
        public string GbPath { get; set; } = string.Empty;

        public string SharePointPath { get; set; } = string.Empty;

        /// <summary>
        /// Set only by Read; when true, Remote is false and GetFileSystemType reports Local,
        /// whatever FileSystemType holds.
        /// </summary>
        private bool LocalOnly { get; set; }

        /// <summary>
        /// GoogleDrive counts as remote here; Migrate turns it into Local before it tests Remote.
        /// </summary>
        [JsonIgnore]
        public bool Remote => FileSystemType != FileSystemType.Local && !LocalOnly;

        /// <summary>
        /// Returns the path to use depending on the subsystem
        /// </summary>
        [JsonIgnore]
        public string ActualPath => Remote ? (FileSystemType switch
        {
            FileSystemType.Ftp => FtpPath,
            FileSystemType.GoogleDrive => GoogleDrivePath,
            FileSystemType.NetworkShare => NsPath,
            FileSystemType.Sftp => SftpPath,
            FileSystemType.GoogleBucket => GbPath.TrimEnd('/') + "/",
            FileSystemType.SharePoint => SharePointPath,
            _ => throw new Exception()
        }) : LocalPath;

        /// <summary>
        /// Runs on every Read: an empty path, or a directory that does not exist on this machine,
        /// is replaced by DefaultLocalPath.
        /// </summary>
        private void ValidateLocalPath()
        {
            if (LocalPath == "" || !Directory.Exists(this.LocalPath))
                LocalPath = DefaultLocalPath;
        }

        /// <summary>
        /// Recomputed on each access under the instance app-data folder, giving
        /// &lt;appdata&gt;/Data/Backups; its existence is not checked.
        /// </summary>
        public static string DefaultLocalPath
        {
            get
            {
                return Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Backups");
            }
        }

        /// <summary>
        /// Unlike the stored FileSystemType, this reports Local after a local-only Read, matching
        /// Remote.
        /// </summary>
        public FileSystemType GetFileSystemType() => LocalOnly ? FileSystemType.Local : FileSystemType;

        /// <summary>
        /// Write this settings to the database in one go.
        /// </summary>
        /// <param name="phoneSystem"></param>
        /// <param name="tran"></param>
        public void Write(IPhoneSystem phoneSystem, IOMTransaction tran=null) => Write(phoneSystem, this, tran);

        /// <summary>
        /// Migrate treats any non-null value of this parameter, even an empty one, as already
        /// migrated.
        /// </summary>
        private static string RemoteLocationParam => ParameterDefinitions.RemoteStorage.Name;

        /// <summary>
        /// A schedule counts as set when BACKUP_SCHEDULE is non-empty; InheritedBackup and Migrate
        /// use this to judge whether a remote backup target was in real use.
        /// </summary>
        public static bool IsBackupScheduled(IPhoneSystem phoneSystem) => !(string.IsNullOrEmpty(phoneSystem.GetParameterValue("BACKUP_SCHEDULE")));
        public static bool DeleteBackupSchedule(IPhoneSystem phoneSystem) => phoneSystem.DeleteParameter("BACKUP_SCHEDULE");

        /// <summary>
        /// Read all relevant remote storage settings from the database in one go.
        /// </summary>
        /// <param name="phoneSystem"></param>
        /// <param name="localOnly"></param>
        public static LocationSettings Read(IPhoneSystem phoneSystem, bool localOnly=false)
        {
            LocationSettings? settings=null;
            // Any read or parse failure is swallowed, so a corrupt value yields default settings
            // instead of an exception.
            try
            {
                var s = phoneSystem.GetParameterValue(RemoteLocationParam);
                if (!string.IsNullOrWhiteSpace(s))
                    settings = JsonSerializer.Deserialize(s, MyJsonContext.Default.LocationSettings);
            }
            catch (Exception)
            { }

            // Reached for a missing or blank value, a JSON null literal, or a value that failed to
            // parse.
            if (settings == null)
                settings = new LocationSettings();

            // Done after parsing, so a stored LocalPath survives only if that directory exists
            // here.
            settings.ValidateLocalPath();
            // Only raises the flag; a false argument leaves the default from construction.
            if (localOnly)
                settings.LocalOnly = true;
            return settings;
        }

        /// <summary>
        /// Write the whole remote storage settings in one go.
        /// </summary>
        /// <param name="phoneSystem"></param>
        /// <param name="settings"></param>
        public static void Write(IPhoneSystem phoneSystem, LocationSettings settings, IOMTransaction? tran)
        {
            // Overwrites the whole value, so any field not set on settings is stored with its
            // default.
            phoneSystem.SetParameter(RemoteLocationParam, JsonSerializer.Serialize(settings), tran);
        }

        /// <summary>
        /// Snapshot of one legacy source: configured means it was read, enabled means it was in
        /// active use, location is its target, and schedule only comes from the recording archive.
        /// </summary>
        record Storage(RemoteStorageSubsystem subsystem, bool configured = false, bool enabled = false, LocationSettings? location = null, ScheduleFrequency? schedule=default);

        /// <summary>
        /// Reads the legacy recording archive JSON; without it, returns an unconfigured, disabled
        /// entry with no location, which Migrate treats as not enabled.
        /// </summary>
        private static Storage InheritedRecordings(IPhoneSystem phoneSystem)
        {
            var archive = phoneSystem.GetParameterValue("RECORDING_ARCHIVE");
            if (!string.IsNullOrEmpty(archive))
            {
                var j = JsonSerializer.Deserialize(archive, MyJsonContext.Default.InheritedRecordingArchiveLocation);
                if (j != null)
                {
                    // Frequency is null when the JSON had no ArchiveSchedule, and that later skips
                    // the schedule migration.
                    return new Storage(RemoteStorageSubsystem.REC, true, j.IsEnabled, j.Location, j.ArchiveSchedule?.Frequency);
                }
            }
            return new Storage(RemoteStorageSubsystem.REC);
        }

        /// <summary>
        /// Rebuilds a LocationSettings from the separate legacy backup parameters; missing values
        /// take the same defaults as the property initializers.
        /// </summary>
        private static Storage InheritedBackup(IPhoneSystem phoneSystem)
        {
            int type;
            var s = phoneSystem.GetParameterValue(ParameterDefinitions.BackupRepositoryFileSystem.Name);
            // An absent or non-numeric value becomes 0 before the cast to FileSystemType.
            if (!int.TryParse(s, out type)) type = 0;
            var b = new LocationSettings
            {
                FileSystemType = (FileSystemType)type,
                LocalPath = DefaultLocalPath,
                FtpUser = phoneSystem.GetParameterValue(ParameterDefinitions.BackupRepositoryUser.Name) ?? "",
                FtpPassword = phoneSystem.GetParameterValue(ParameterDefinitions.BackupRepositoryPassword.Name) ?? "",
                NsPath = phoneSystem.GetParameterValue(ParameterDefinitions.BackupNSPath.Name) ?? "smb://",
                NsDomain = phoneSystem.GetParameterValue(ParameterDefinitions.BackupNSDomain.Name) ?? "",
                NsUser = phoneSystem.GetParameterValue(ParameterDefinitions.BackupNSUser.Name) ?? "",
                NsPassword = phoneSystem.GetParameterValue(ParameterDefinitions.BackupNSPassword.Name) ?? "",
                SftpPath = phoneSystem.GetParameterValue(ParameterDefinitions.BackupSftpPath.Name) ?? "sftp://",
                SftpUser = phoneSystem.GetParameterValue(ParameterDefinitions.BackupSftpUser.Name) ?? "",
                SftpPassword = phoneSystem.GetParameterValue(ParameterDefinitions.BackupSftpPassword.Name) ?? "",
                SftpPrivateKey = phoneSystem.GetParameterValue(ParameterDefinitions.BackupSftpPrivateKey.Name) ?? "",
                SftpPrivateKeyName = phoneSystem.GetParameterValue(ParameterDefinitions.BackupSftpPrivateKeyName.Name) ?? "",
                GbJson = phoneSystem.GetParameterValue(ParameterDefinitions.BackupGbJson.Name) ?? "",
                GbPath = phoneSystem.GetParameterValue(ParameterDefinitions.BackupGbPath.Name) ?? "",
                SharePointPath = phoneSystem.GetParameterValue(ParameterDefinitions.SharePointPath.Name) ?? ""
            };
            // The one legacy path parameter goes to LocalPath for Local or to FtpPath for Ftp; for
            // any other type it is ignored and LocalPath keeps the default.
            var localPath = phoneSystem.GetParameterValue(ParameterDefinitions.BackupRepositoryPath.Name);// local path may be not equal to a backup repository path
            if (!string.IsNullOrEmpty(localPath))
            {
                if (b.FileSystemType == FileSystemType.Local)
                    b.LocalPath = localPath;
                else if (b.FileSystemType == FileSystemType.Ftp)
                    b.FtpPath = localPath;
            }

            // configured is always true for this source, so Migrate can always fall back to it;
            // the enabled slot receives Remote && scheduled.
            var configured = b.Remote && IsBackupScheduled(phoneSystem);
            return new Storage(RemoteStorageSubsystem.BACKUP, true, configured, b);
        }

        /// <summary>
        /// Returns a log line describing each decision; the effects are the parameters written via
        /// SetParameter and RemoteStorageService, plus the changed location objects.
        /// </summary>
        public static string Migrate(IPhoneSystem phoneSystem)
        {
            // drop it if location is already migrated
            if (phoneSystem.GetParameterValue(RemoteLocationParam) != null)
                return $"Migrate Location: Using existing common storage parameter (do nothing)";

            // read old settings
            var recordings=InheritedRecordings(phoneSystem);
            var backup = InheritedBackup(phoneSystem);

            Storage? primary=null, secondary=null;
            StringBuilder sb = new StringBuilder();

            // Recordings win only when archiving was enabled; the backup then becomes the
            // secondary source whose folder is derived against the recording path.
            if (recordings.enabled)
            {
                sb.Append("Migrate Location: Using recording archive settings >>>");
                primary = recordings;
                secondary = backup;
            }
            else if (backup.configured)
            {
                // Since backup.configured is always true, this branch runs whenever recordings are
                // not enabled, and it leaves no secondary.
                sb.Append("Migrate Location: Using backup location settings >>>");
                primary = backup;
            }
            // Only a recording archive JSON with a null Location can reach this return, because
            // the backup source always carries a location.
            if (primary?.location==null)
                return sb.ToString() + " Migrate Location: No existing remote storage is set";

            // unified is the primary's own object, so the changes below also alter
            // primary.location, and backup.location when backup is primary.
            var unified=primary.location;
            // this is backwards because we can't really create a FileSystemType.Local instance
            if (unified.FileSystemType == FileSystemType.GoogleDrive)
                unified.FileSystemType = FileSystemType.Local;

            // if gd, any local backup path is a local_only option in gd; else set local path to the backup location
            if (backup.location != null)
                unified.LocalPath = backup.location.LocalPath;

            //determine if the final url will be supported
            bool unsupported = false;

            var scheduled = IsBackupScheduled(phoneSystem);
            sb.Append($" Backup is scheduled: {scheduled}, remote {backup.location?.Remote}.");
            // Remote is false for Local, including converted GoogleDrive, so those targets skip
            // all folder registration.
            if (unified.Remote)
            {
                sb.Append($" Location is remote.");

                string? common=null;
                if (secondary?.location != null)
                {
                    // Non-null only for the same type with a shared base past the scheme; buckets
                    // also need the same project, and SharePoint always gets a value.
                    common = unified.GetCommonLocation(backup.location);
                    if (common != null)
                    {
                        sb.Append($" Common prefix is '{common}'.");

                        var folder = backup.location.AdjustPath(common);
                        if (string.IsNullOrEmpty(folder)) folder = "/";
                        RemoteStorageService.SetFolder(phoneSystem, backup.subsystem, folder, null);

                        // With a shared base, reconfiguration is flagged only when backups were
                        // not scheduled.
                        unsupported = !scheduled;
                    }
                    else
                    {
                        sb.Append($" No common prefix.");
                        // Different bases cannot share one location, so flag it when the backup
                        // target was remote or backups were scheduled.
                        if (backup.location.Remote || scheduled)
                            unsupported = true;
                    }
                }
                else
                    sb.Append($" No secondary source.");

                // Applies in every branch, including when there is no secondary: a remote backup
                // target without a schedule always raises the flag.
                if((backup.location?.Remote??false)&& !scheduled)
                    unsupported = true;

                if (unsupported)
                    phoneSystem.SetParameter(ParameterDefinitions.RemoteConfigurationRequired.Name, "1");

                // set the final url
                var folder2 = unified.AdjustPath(common);
                if(string.IsNullOrEmpty(folder2)) folder2 = "/";

                // this is done to sync the actual subsystem enabled state and the global enabled state
                if (recordings.enabled)
                    RemoteStorageService.SetEnabled(phoneSystem, primary.subsystem, primary.enabled, null);
                // AdjustPath has already cut the folder out of unified's path, so the base written
                // just below plus this folder give the old full path; the Write must stay after
                // AdjustPath.
                RemoteStorageService.SetFolder(phoneSystem, primary.subsystem, folder2, null);
            }
            else
            {
                // Local targets keep their full LocalPath and get no subsystem folder or enabled
                // state.
                sb.Append($" Location is not remote.");
            }

            // write the unified settings
            Write(phoneSystem, unified, null);

            // Only the recording archive carries a schedule in its legacy JSON; the backup
            // schedule is not moved here.
            if (primary.subsystem==RemoteStorageSubsystem.REC && primary.schedule!=null )
            {
                sb.Append($" Migrating rec schedule.");
                // Maps the frequency to the interval passed to SetSchedule: Immediate and Daily
                // give 1, Weekly 7, Monthly 30, and Disabled falls to the default of 7.
                int interval = primary.schedule switch
                {
                    ScheduleFrequency.Immediate => 1,
                    ScheduleFrequency.Daily => 1,
                    ScheduleFrequency.Weekly => 7,
                    ScheduleFrequency.Monthly => 30,
                    _ => 7
                };
                RemoteStorageService.SetSchedule(phoneSystem, primary.subsystem, interval, null);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adjust the path iff common is not null. The path is called "subsystem path" in the ui.
        /// If common is null, only extracts subsystem path from this.ActualPath
        /// </summary>
        /// <param name="prefix">if null no path adjustment will be performed</param>
        /// <returns>extracted subsystem file-specific path </returns>
        string AdjustPath(string? prefix)
        {
            (string path, string folder) res = (prefix??"",""); 

            // res.path starts as the prefix, so each prefix branch sets the type's path to the
            // shared base and returns the remainder after it, with slashes trimmed.
            switch (this.FileSystemType)
            {
                case FileSystemType.SharePoint:
                    // A null or empty prefix moves the whole SharePoint path into the folder and
                    // resets the path to /.
                    if (string.IsNullOrEmpty(prefix))
                    {
                        res.folder = SharePointPath;
                        this.SharePointPath = "/";
                    }
                    else
                    {
                        // For example, /sites/a/rec with prefix /sites/a gives folder rec and path
                        // /sites/a.
                        res.folder = this.SharePointPath[prefix.Length..].Trim('/');// SharePointPath is normalized and starts with '/'
                        this.SharePointPath = res.path;
                    }
                    break;
                case FileSystemType.Ftp:
                    if (prefix != null)
                    {
                        res.folder = this.FtpPath[prefix.Length..].Trim('/');
                        this.FtpPath = res.path;
                    }
                    else
                    {
                        // Without a prefix only the last segment is split off; a path with nothing
                        // after the scheme stays unchanged and yields an empty folder.
                        res = ExtractLastFolder(this.FtpPath);
                        if (res.folder != "")
                            this.FtpPath = res.path;
                    }
                    break;
                case FileSystemType.Sftp:
                    if (prefix != null)
                    {
                        res.folder = this.SftpPath[prefix.Length..].Trim('/');
                        this.SftpPath = res.path;
                    }
                    else
                    {
                        res = ExtractLastFolder(this.SftpPath);
                        if (res.folder != "")
                            this.SftpPath = res.path;
                    }
                    break;
                case FileSystemType.NetworkShare:
                    if (prefix != null)
                    {
                        res.folder = this.NsPath[prefix.Length..].Trim('/');
                        this.NsPath = res.path;
                    }
                    else
                    {
                        res = ExtractLastFolder(this.NsPath, '/');
                        if (res.folder != "")
                            this.NsPath = res.path;
                    }
                    break;
                case FileSystemType.GoogleBucket:
                    // An empty prefix means the two sources share only the bucket root: the whole
                    // GbPath becomes the folder, returned before the final trim, and the path
                    // resets to /.
                    if (prefix == "") // this is up to the bucket root
                    {
                        var path = GbPath;
                        GbPath = "/";
                        return path;
                    }
                    if (prefix != null)
                    {
                        res.folder = this.GbPath[prefix.Length..].Trim('/');
                        this.GbPath = res.path;
                    }
                    else
                    {
                        res = ExtractLastFolder(this.GbPath);
                        if (res.folder != "")
                            this.GbPath = res.path;
                    }
                    break;
                // GoogleDrive and Local yield no folder and keep their paths untouched.
                default:// no google drive
                    res.folder = "";
                    break;
            }
            // SharePoint folders are trimmed by / and the platform directory separator, and all
            // other types by /.
            return res.folder.Trim(this.FileSystemType == FileSystemType.SharePoint ? new[] { '/', Path.DirectorySeparatorChar } : new[] { '/' });
        }

        static (string path, string folder) ExtractLastFolder(string path, char separator= '/')
        {
            var nslashes = path.TrimEnd(separator);
            var tmp = nslashes.Replace("://", "");
            var n = tmp.LastIndexOf(separator);
            if (n == -1)
                return (path, "");

            n = nslashes.LastIndexOf(separator);
            if (n == -1)
                return (path, "");

            var final = nslashes[(n + 1)..];
            if (final == "")
                return (path, "");

            return (nslashes[..n], final);
        }

        /// <summary>
        /// Returns the base both targets can share, or null when they cannot share one; bucket and
        /// SharePoint turn a missing common path into the root "", for buckets only when both keys
        /// name the same project.
        /// </summary>
        private string? GetCommonLocation(LocationSettings other)
        {
            if (this.FileSystemType != other.FileSystemType)
                return null;

            return this.FileSystemType switch
            {
                FileSystemType.GoogleBucket=> !SameProjectId(this.GbJson, other.GbJson)?null: 
                                        CommonSubpath(this.GbPath, other.GbPath)??"",
                FileSystemType.Ftp => CommonSubpath(this.FtpPath, other.FtpPath, "ftp://"),
                FileSystemType.Sftp => CommonSubpath(this.SftpPath, other.SftpPath, "sftp://"),
                FileSystemType.NetworkShare => CommonSubpath(this.NsPath, other.NsPath, "smb://"),
                FileSystemType.SharePoint => CommonSubpath(this.SharePointPath, other.SharePointPath)??"",
                _ => null
            };
        }

        /// <summary>
        /// Any base64 or JSON failure, or a null project_id on either side, counts as different
        /// projects.
        /// </summary>
        public static bool SameProjectId(string json1, string json2)
        {
            try
            {
                var b1 = Convert.FromBase64String(json1);
                var j1 = Encoding.UTF8.GetString(b1);
                var g1 = JsonSerializer.Deserialize<GoogleBucket>(j1);

                var b2 = Convert.FromBase64String(json2);
                var j2 = Encoding.UTF8.GetString(b2);
                var g2 = JsonSerializer.Deserialize<GoogleBucket>(j2);

                return g1?.project_id is not null && g2?.project_id is not null && g1.project_id == g2.project_id;
            }
            catch
            {
                return false;
            }
        }

        private static string? CommonSubpath(string path1, string path2, string? ignorePrefix=null) // smb://a, smb://ab
        {
            var b = -1;
            int i = 0;
            for (; i < Math.Min(path1.Length, path2.Length); i++)
            {
                if (path1[i] != path2[i]) break;
                if (path1[i] == '/')
                    b= i;
            }
            // Identical paths keep their full length; when the longer path continues with /
            // exactly at i, the shorter one is a whole folder of it and i stays.
            if (path1.Length != path2.Length || i < path1.Length)
            {
                if ((path1.Length > path2.Length ? path1 : path2)[i] != '/')
                    i = b;
            }
            if (ignorePrefix!=null && i <= ignorePrefix.Length)
                return null;
            // b is still -1 when no / lay within the matching part, so there is no boundary to
            // return.
            if (i < 0)
                return null;
            else
                return path1[..i];
        }

        /// <summary>
        /// Shape of the legacy RECORDING_ARCHIVE JSON; only these members are read from it.
        /// </summary>
        public class InheritedRecordingArchiveLocation
        {
            public bool IsEnabled { get; set; }
            public RecordingArchiveSchedule? ArchiveSchedule { get; set; }
            public LocationSettings Location { get; set; } = new LocationSettings();
        }

        public class RecordingArchiveSchedule
        {
            public ScheduleFrequency Frequency { get; set; }
        }

        /// <summary>
        /// Only project_id is read from a decoded bucket key.
        /// </summary>
        public class GoogleBucket
        {
            public string project_id { get; set; } = "";
        }

        /// <summary>
        /// Disabled has the value 0, which a missing Frequency in the JSON takes by default.
        /// </summary>
        public enum ScheduleFrequency
        {
            Disabled, Daily, Weekly, Monthly, Immediate
        }
    }
}
