/*
 * Quartz cleanup job for heard voicemails older than a set age. It first pauses the voicemail box
 * monitor, waiting up to a minute. When remote storage is configured it archives old messages
 * there; otherwise it deletes them, but only if automatic deletion is enabled. A manual run
 * archives every heard, unarchived message whatever its age. Archiving uploads each file, removes
 * the local copy and marks its record archived. Deleting removes the records, then hands the
 * folder to the quota service.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Filesystem;
using _torreLin.Recordings;
using _torreLin.VoicemailBoxes;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;

namespace _torreLin
{
    class VoicemailCleanup : CleanupJobBase, IJob
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly BoxesMonitorFlow _boxesMonitorFlow;
        private readonly EnforceQuotaService _cleanupService;
        private readonly ILogger<VoicemailCleanup> _logger;

        public VoicemailCleanup(Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory, IPhoneSystem phoneSystem,
            BoxesMonitorFlow boxesMonitorFlow, EnforceQuotaService cleanupService, ILogger<VoicemailCleanup> logger)
            : base(remoteStorageServiceFactory, RemoteStorageSubsystem.VMAIL, logger)
        {
            _phoneSystem = phoneSystem;
            _boxesMonitorFlow = boxesMonitorFlow;
            _cleanupService = cleanupService;
            _logger = logger;
        }

        protected override async Task Cleanup(IRemoteStorageService storage, bool manual, CancellationToken cancellationToken)
        {
            // If the monitor is not paused within 60 seconds, this run does nothing.
            if (!await _boxesMonitorFlow.WaitAsync(60000, cancellationToken))
            {
                _logger.LogWarning("Cannot suspend BoxesMonitor. Skip AutoCleanup task");
                return;
            }

            try
            {
                TimeSpan age = MaxVoicemailAge(storage);
                if (storage.IsConfigured())
                    await ArchiveVoicemails(storage, manual ? TimeSpan.Zero : age, cancellationToken);
                else if (_phoneSystem.GetParameter(ParameterDefinitions.VoicemailAutoDeleteEnabled))
                    DeleteVoicemails(age);
                else _logger.LogInformation("AutoCleanup task is disabled");
            }
            finally
            {
                // Runs whichever branch was taken, so the monitor is resumed after every run that
                // paused it.
                _logger.LogDebug("Resuming VMBox monitor");
                _boxesMonitorFlow.Release();
            }
        }

        private async Task ArchiveVoicemails(IRemoteStorageService storage, TimeSpan age, CancellationToken cancellationToken)
        {
            // Messages created before now minus the age qualify; with a zero age every heard,
            // unarchived message does.
            DateTimeOffset threshold = (DateTimeOffset.UtcNow - age).ToUniversalTime();

            _logger.LogInformation("AutoCleanup task will archive voicemail older than {Value} days", age.TotalDays);

            IFolder remoteFolder = await storage.OpenFolderAsync();
            string localFolder = VoicemailFolder;
            using var toArchive = GetUnarchivedReadMessagesOlderThan(threshold);
            foreach (var stat in toArchive)
            {
                // Cancellation stops between messages, and those already archived stay archived.
                if (cancellationToken.IsCancellationRequested) break;
                try
                {
                    if (await ArchiveVoicemail(storage, remoteFolder, localFolder, stat, cancellationToken))
                        _logger.LogInformation("{Name} has been successfully archived", stat.GetName());
                    else _logger.LogInformation("{Name} failed to archive", stat.GetName());
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "{Name} failed to archive", stat.GetName());
                }
            }

            // Raised once after the whole batch rather than per message.
            _phoneSystem.NotifyParameterUpdate("VMAIL_USED_SPACE_TRIGGER", null);
        }

        private async Task<bool> ArchiveVoicemail(IRemoteStorageService storage, IFolder archiveFolder, string localFolder,
            Statistics stat, CancellationToken cancellationToken)
        {
            string fileName = stat.GetName() + ".wav";
            string localFile = Path.Combine(localFolder, fileName);
            // The first segment of the record name picks the remote folder: a name 100/msg gives
            // the local file 100/msg.wav and the remote folder 100.
            string remoteFolder = fileName.Split('/')[0];
            // A failed upload leaves both file and record untouched, so the message is tried again
            // next run.
            if (!await storage.UploadFile(archiveFolder, remoteFolder, localFile, cancellationToken))
                return false;

            try
            {
                File.Delete(localFile);
            }
            catch (Exception e)
            {
                // A file that cannot be deleted is only logged. The record is still marked
                // archived, so it is not uploaded again.
                _logger.LogWarning("Unable to delete file: {Filename} ({ErrorMessage})", localFile, e.Message);
            }

            using (var edit = _phoneSystem.CreateStatistics("S_VOICEMAIL", stat.GetName()))
            {
                edit.clearall();
                edit["pv_archived"] = "1";
                edit.update(true);
                return true;
            }
        }

        private void DeleteVoicemails(TimeSpan age)
        {
            DateTimeOffset threshold = (DateTimeOffset.UtcNow - age).ToUniversalTime();

            _logger.LogInformation("AutoCleanup task will delete voicemail older than {Value} days", age.TotalDays);

            using var toDelete = GetUnarchivedReadMessagesOlderThan(threshold);
            foreach (var stat in toDelete)
            {
                stat.Delete();
            }
            // After the records, the Extensions folder goes to the quota service with the same
            // threshold.
            _cleanupService.DeleteOlderThen(VoicemailFolder, threshold);
        }

        /// <summary>
        /// Configured storage supplies its own day count, falling back to the parameter's default.
        /// Otherwise the auto-delete days parameter is used.
        /// </summary>
        private TimeSpan MaxVoicemailAge(IRemoteStorageService storage)
            => TimeSpan.FromDays(storage.IsConfigured()
                ? storage.GetDaysSchedule(ParameterDefinitions.VoicemailAutoDeleteAfterDays.DefaultValue)
                : _phoneSystem.GetParameter(ParameterDefinitions.VoicemailAutoDeleteAfterDays));

        /// <summary>
        /// created_time is compared as text against the threshold in the same fixed-width
        /// yyyyMMddHHmmss.ff layout. Ordinal order matches time order because every field is
        /// zero-padded digits.
        /// </summary>
        private IArrayDisposer<Statistics> GetUnarchivedReadMessagesOlderThan(DateTimeOffset threshold)
        {
            return _phoneSystem.InitializeStatistics("S_VOICEMAIL")
                .GetDisposer(x => x["heard"] == "1"
                                  && x["pv_archived"] != "1"
                                  && string.CompareOrdinal(x["created_time"], threshold.ToString("yyyyMMddHHmmss.ff")) < 0);
        }

        private string VoicemailFolder =>
            Path.Combine(_phoneSystem.GetRequiredParameterValue(ParameterDefinitions.VoicemailBoxPath.Name),
                "Extensions");
    }
}
