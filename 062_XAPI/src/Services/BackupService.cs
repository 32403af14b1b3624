/*
 * Runs backup operations against the configured storage location: each call reads the repository
 * settings afresh, then lists, inspects, deletes, streams, creates or restores backup zip files
 * through that location's file system. Listing also stores the newest creation time as the last
 * backup date, which GetLastBackupTime relies on when no date is stored yet. For storages without
 * a direct link, download links are filename tokens sealed by a time-limited data protector, and
 * Unprotect turns them back into names. Backup only starts the work; error collection, the single
 * notice mail and the last-backup date are handled when the backup's Finished event fires.
 */
using System.Runtime.CompilerServices;
using System.Linq;
using GenericUtilsNet;
using Microsoft.AspNetCore.DataProtection;
using SOLLAVEX.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using XAPI.Models.Backups;

namespace XAPI.Services
{
    public class BackupService : IBackupService
    {
        private ILogger<BackupService> _logger;
        private IPhoneSystem _phoneSystem;
        private _BRIVOLIA.Mail.IMailSenderService _mailSenderService;
        private _BRIVOLIA.Filesystem.IFilesystemFactory _filesystemFactory;
        private ExtensionUtils.IDbOperationAsync _db;

        private readonly _BRIVOLIA.BackupRestore.Helpers.BackupRestoreUtils utils;

        public const int MIN_ROTATION = 1;
        public const int MAX_ROTATION = 30;
        public const int MAX_LOCAL_BACKUPS_IN_BRIVOLIA = 2;
        public const string DownloadsPrefix = "/xapi/v1/Backups/download";
        /// <summary>
        /// Download tokens issued by GetBackups are valid for one hour; after that Unprotect
        /// rejects them.
        /// </summary>
        private static readonly TimeSpan _downloadExpiryTime = TimeSpan.FromHours(1);

        /// <summary>
        /// GetBackupExtras returns null for backups whose header version is below 15.5.
        /// </summary>
        public static readonly Version MinVersionToShow = new(15, 5);
        private readonly ITimeLimitedDataProtector _limitedTimeDataProtector;
        /// <summary>
        /// Set after the first successful fallback listing in GetLastBackupTime, so that listing
        /// runs at most once per instance.
        /// </summary>
        private bool _backupsLoaded;


        public BackupService(
            ILogger<BackupService> _logger,
            IPhoneSystem _phoneSystem,
            _BRIVOLIA.Mail.IMailSenderService mailSenderService,
            IDataProtectionProvider provider,
            _BRIVOLIA.Filesystem.IFilesystemFactory _filesystemFactory,
            ExtensionUtils.IDbOperationAsync _db)
        {
            this._logger = _logger;
            this._phoneSystem = _phoneSystem;
            this._mailSenderService = mailSenderService;
            this._filesystemFactory = _filesystemFactory;
            this._db = _db;
            utils = new _BRIVOLIA.BackupRestore.Helpers.BackupRestoreUtils(_phoneSystem);
            // The purpose string binds the tokens to this protector, so Unprotect can read back
            // only tokens made with the same purpose.
            _limitedTimeDataProtector = provider.CreateProtector("Backup.V1").ToTimeLimitedDataProtector();
        }
        /// <summary>
        /// Each access reads the settings again, so methods copy it into a local once and every
        /// step of a call uses the same location.
        /// </summary>
        private _BRIVOLIA.BackupRestore.Helpers.BackupRepositorySettings Settings => _BRIVOLIA.BackupRestore.Helpers.BackupRepositorySettings.Read(_phoneSystem, false, _filesystemFactory);


        public XBackupExtras GetBackupExtras(string filename)
        {
            var settings = Settings;
            var backup = new XBackupExtras();
            // Example: a header version of 15.4 parses but is below MinVersionToShow, so null is
            // returned; an unreadable file also gives null, because ReadHeader returns false.
            if (ReadHeader(filename, backup, settings))
                return IsValidBackup(backup) ? backup : null;
            return null;
        }

        public XBackup[] GetBackups()
        {
            _logger.LogTrace("Called GetBackupInfos()");
            var settings = Settings;
            var backups = settings.GetFileSystem().GetFiles(settings.GetFullPath(), "*.zip").Select(file => new XBackup
            {
                FileName = file.Filename,
                DownloadLink = file.DirectDownloadLink ?? $"{DownloadsPrefix}/{_limitedTimeDataProtector.Protect(file.Filename, _downloadExpiryTime)}",
                Size = file.Size,
                CreationTime = file.CreatedDateTime,
            }).ToArray();
            // The newest backup by creation time is written as the last backup date, or null when
            // the folder holds no zip, so every listing refreshes that value.
            var lastBackup = backups.OrderBy(i => i.CreationTime).LastOrDefault();
            settings.WriteLastBackupDate(_phoneSystem, lastBackup?.CreationTime);
            return backups;
        }

        private static bool IsValidBackup(XBackupExtras backup) => Version.TryParse(backup.Version, out var version) && version >= MinVersionToShow;

        public async Task DeleteBackup(string fileName, CancellationToken token)
        {
            var settings = Settings;
            await settings.GetFileSystem().DeleteAsync(settings.GetFullBackupName(fileName, true), token);
        }
        private bool ReadHeader(string fileName, XBackupExtras backupInfo, _BRIVOLIA.BackupRestore.Helpers.BackupRepositorySettings settings)
        {
            try
            {
                // Opens the file with the header download options; any failure while opening or
                // parsing is logged and reported as false rather than thrown.
                using var stream = settings.GetFileSystem().OpenFile(settings.GetFullBackupName(fileName, true), _BRIVOLIA.BackupRestore.Helpers.BackupRestoreUtils.HeaderDownloadOptions);

                
                
                if (_BRIVOLIA.BackupRestore.Helpers.BackupRestoreUtils.ReadHeader(_logger, stream, out var header))
                {
                    // A missing PbxVersion becomes 0.0, which GetVersionString turns into text
                    // that IsValidBackup rejects.
                    backupInfo.Version = GetVersionString(header.PbxVersion ?? new Version());
                    backupInfo.IsEncrypted = header.IsEncrypted;
                    backupInfo.Footprint = header.Footprint;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Read header");
                return false;
            }
        }
        /// <summary>
        /// Major versions 12 and above keep their dotted form; older ones become text that
        /// Version.TryParse cannot parse.
        /// </summary>
        private static string GetVersionString(Version vers) => vers.Major >= 12 ? vers.ToString() : "Not supported Backup";

        public void Restore(string fileName, string password)
        {
            _logger.LogInformation("Restoring from backup {FileName}", fileName);
            ConfigurationManagementModel.CustomProperties.BackupRestoreNow(_phoneSystem, fileName, password);
        }

        public async Task Backup(XCreateBackup backupDescription)
        {
            _logger.LogInformation("Creating backup {BackupDescription}", backupDescription);
            // Content flags left null count as false, and licence plus FQDN and certificate data
            // are always included. The password is used only when EncryptBackup is true;
            // otherwise, or when no password was sent, it stays empty.
            var config = new _BRIVOLIA.BackupRestore.Helpers.BackupConfig()
            {
                CallHistory = backupDescription.Contents.CallHistory ?? false,
                PhoneFirmwares = backupDescription.Contents.PhoneProvisioning ?? false,
                Prompts = backupDescription.Contents.Prompts ?? false,
                Recordings = backupDescription.Contents.Recordings ?? false,
                Voicemails = backupDescription.Contents.VoiceMails ?? false,
                License = true,
                FqdnAndCerts = true,
                Password = (backupDescription.Contents.EncryptBackup ?? false) ? backupDescription.Contents.EncryptBackupPassword?.Value ?? "" : "",
            };
            var errors = new List<Exception>();

#pragma warning disable S1481
            #pragma warning disable IDE0059
            #pragma warning disable S1048
            //used in events processing below - unused warning may be ignored
            var pathName = "";
            #pragma warning restore IDE0059
            #pragma warning restore S1048
            // lets send one email per backup
            var emailSent = false;

#pragma warning restore S1481

            // pathName and emailSent are declared before the try so that both the catch and the
            // Finished handler can use them; pathName is still empty if a failure comes before the
            // name is resolved.
            Stream stream = null;
            Action disposeBackup = null;
            try
            {
                var settings = Settings;
                var fs = settings.GetFileSystem();
                pathName = settings.GetFullBackupName(backupDescription.Name, true);
                _logger.LogTrace("BACKUP to {FileSystemType}: {PathName}", settings.Location.GetFileSystemType(), pathName);
                // The subfolder has to exist before CreateFile opens the target path.
                await settings.CreateSubFolderAsync();
                stream = fs.CreateFile(pathName);
                var backup = utils.CreateBackup(_db, config, _logger);
                disposeBackup = backup.Dispose;
                // Every task error is logged and collected; Finished then adds the backup's own
                // Exceptions, and the last backup date is written only when the combined list is
                // empty.
                backup.Tasks.ForEach(x => x.Error += (_, taskException) => { _logger.LogError(taskException, "Error"); errors.Add(taskException); });
                backup.Finished += (_, _) =>
                {
                    _logger.LogInformation("Backup {BackupDescription} created", backupDescription);
                    errors.AddRange(backup.Exceptions);
                    if (!emailSent)
                        SendMail(pathName, errors).Wait();
                    emailSent = true;
                    if (!errors.Any())
                        settings.WriteLastBackupDate(_phoneSystem, DateTime.Now);
                    backup.Dispose();
                };
                backup.CloseStreamWhenFinish = true;
                // The backup closes its stream when it finishes, and this factory lets it reopen
                // the same path when it needs a fresh stream.
                backup.CreateBackupStream = () => fs.CreateFile(pathName);
                // The second argument is true only for a Local location; the third passes the
                // request's compression choice through.
                backup.StartBackup(stream, settings.Location.FileSystemType == _BRIVOLIA.Filesystem.FileSystemType.Local, backupDescription.Contents.DisableBackupCompression);
            }
            catch (Exception ex)
            {
                // Exceptions thrown while preparing or starting the backup are logged, collected
                // and mailed here, still at most once.
                _logger.LogError(ex, "Backup failed");
                disposeBackup?.Invoke();
                stream?.Dispose();
                errors.Add(ex);
                if (!emailSent)
                    await SendMail(pathName, errors);
                emailSent = true;
            }
        }

        public DateTimeOffset? GetLastBackupTime()
        {
            var lastTime = _BRIVOLIA.BackupRestore.Helpers.BackupRepositorySettings.GetLastBackupDateTime(_phoneSystem);
            // When no date is stored, one listing is tried, because GetBackups writes the newest
            // creation time, and the date is read again. A failure is swallowed and leaves the
            // flag false, so a later call tries again.
            if (lastTime == null && !_backupsLoaded)
            {
                try
                {
                    GetBackups();
                    lastTime = _BRIVOLIA.BackupRestore.Helpers.BackupRepositorySettings.GetLastBackupDateTime(_phoneSystem);
                    _backupsLoaded = true;
                }
                catch
                {
                }
            }
            return lastTime;
        }

        public bool IsPasswordValid(long footprint, string password)
        {
            // Null or empty passwords are rejected before any restore object is built.
            if (string.IsNullOrEmpty(password))
                return false;
            using var backup = new _BRIVOLIA.BackupRestore._brivoliaRestore(_logger);
            backup.SetPassword(password);
            backup.EncryptionEnabled = true;
            // The footprint comes from the backup header (see ReadHeader), so a password can be
            // checked against it.
            return backup.IsPasswordValid(footprint);
        }

        private System.Threading.Tasks.Task SendMail(string pathFile, List<Exception> errors) =>
            utils.NotifyBackupFailed(_mailSenderService, pathFile, errors);

        /// <summary>
        /// Throws if the token was altered, was made under another purpose, or is older than one
        /// hour.
        /// </summary>
        public string Unprotect(string secret) => _limitedTimeDataProtector.Unprotect(secret);

        public Stream GetContent(string fileName)
        {
            var settings = Settings;
            var fullName = settings.GetFullBackupName(fileName, true);
            _logger.LogInformation("GetContent({Value})", fullName);
            try
            {
                // The whole file is opened with no header options, and the caller owns the
                // returned stream and must dispose it; errors are logged and rethrown unchanged.
                return settings.GetFileSystem().OpenFile(fullName, null);
            }
            catch (Exception ex)
            {
                _logger.LogError("GetContent: {Message}", ex.Message);
                throw;
            }
        }

        public int LocalBackupCount
        {
            get
            {
                // Counts zip files directly in Location.LocalPath rather than in the full backup
                // path the other methods use, with the settings read using the true flag.
                var settings = _BRIVOLIA.BackupRestore.Helpers.BackupRepositorySettings.Read(_phoneSystem, true, _filesystemFactory);
                return settings.GetFileSystem().GetFiles(settings.Location.LocalPath, "*.zip").Count();
            }
        }
    }
}
