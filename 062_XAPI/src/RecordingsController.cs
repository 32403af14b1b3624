/*
 * Serves the administration side of call recordings: listing through the shared OData reader,
 * streaming one recording or a zip of several, reading and writing storage settings, and
 * triggering purge, archive and bulk operations. Recordings are looked up by id through
 * IRecordings, and a GroupTenant is limited to recordings where at least one participant extension
 * belongs to one of its groups. Downloads, settings changes and bulk deletes write entries to the
 * request audit log. The purge, archive and bulk-archive endpoints hand the work to
 * IRecordingOperationsService and return without reporting results.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Recordings;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Text;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Services;
using XAPI.Validators;
using File = System.IO.File;

namespace XAPI
{
    /// <summary>
    /// Kept out of the API explorer description; routing and authorization come from the attributes
    /// on each action.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    public class RecordingsController : DbDataController<_BRIVOLIA.Reports.Models.XRecording>
    {
        private readonly ILogger<RecordingsController> _logger;
        private readonly IRecordings _recordings;
        private readonly IRecordingOperationsService _operationsService;
        private readonly IPhoneSystem _phoneSystem;
        private readonly ISystemInformationService _systemInformationService;
        private readonly _BRIVOLIA.AuditLog.IRequestAudit _auditLog;
        /// <summary>
        /// Builds a remote storage service for a chosen subsystem; this controller only asks it for
        /// the recording archive, to learn whether archiving is configured.
        /// </summary>
        private readonly Func<_BRIVOLIA.Filesystem.RemoteStorageSubsystem, _BRIVOLIA.Filesystem.IRemoteStorageService> _remoteStorageFactory;

        public RecordingsController(
            ILogger<RecordingsController> logger,
            IRecordings recordings,
            IRecordingOperationsService operationsService,
            IPhoneSystem phoneSystem,
            ISystemInformationService systemInformationService,
            _BRIVOLIA.AuditLog.IRequestAudit auditLog,
            Func<_BRIVOLIA.Filesystem.RemoteStorageSubsystem, _BRIVOLIA.Filesystem.IRemoteStorageService> remoteStorageFactory)
        {
            _logger = logger;
            _recordings = recordings;
            _operationsService = operationsService;
            _phoneSystem = phoneSystem;
            _systemInformationService = systemInformationService;
            _auditLog = auditLog;
            _remoteStorageFactory = remoteStorageFactory;
        }

        /// <summary>
        /// Overrides the base listing only to require the XRecordings policy; paging and query
        /// handling stay in the base class.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public override Task<PageResult<_BRIVOLIA.Reports.Models.XRecording>> Get([FromServices] Wizards.IDbReaderServce<_BRIVOLIA.Reports.Models.XRecording> service, ODataQueryOptions<_BRIVOLIA.Reports.Models.XRecording> queryOptions,
            CancellationToken cancelation)
        {
            return base.Get(service, queryOptions, cancelation);
        }

        /// <summary>
        /// Grants access when any participant has a non-empty Dn that is in the allowed set. For
        /// example, participants with Dn "101" and "" against allowed {"101","102"} match on "101";
        /// participants "200" and "201" match nothing and the recording is refused.
        /// </summary>
        private static bool IsRecordingAccessible(HashSet<string> allowedDNs, RecordingData recording)
        {
            return recording.Participants.Select(p => p.Dn).Any(dn => !string.IsNullOrEmpty(dn) && allowedDNs.Contains(dn));

        }

        [HttpPost("xapi/v1/Recordings/DownloadRecordings")]
        [Filters.AllowTokenInQuery("access_token", true)]
        [Filters.AllowSynchronousIO]
        [ODataIgnored]
        [Authorize(Policy = "X.Reports")]
        public IActionResult DownloadRecordings([Required, FromForm] int[] ids, [FromServices] ITenant tenant, [FromServices] NpgsqlDataSource dataSource, CancellationToken cancellationToken)
        {
            // Only common and group tenants may download; any other tenant kind is refused before
            // anything is read.
            if (tenant is not (CommonTenant or GroupTenant))
            {
                return Forbid();
            }

            // The zip is written straight into the response stream inside the callback, so no
            // archive is built in memory or on disk first.
            return new Extensions.FileCallbackResult(async (stream, ctx) =>
            {
                // A non-group tenant leaves allowedDNs null, which turns off the participant check
                // below; a group tenant gets the set of its groups' member numbers.
                using var allowedGroupMembers = tenant is not GroupTenant ? null : tenant.GetAll<Group>().GetDisposer();
                var allowedDNs = allowedGroupMembers?.SelectMany(g => g.GroupMembers).Select(m => m.DN.Number).ToHashSet();

                var report = new StringBuilder();
                await using (var conn = await dataSource.OpenConnectionAsync(cancellationToken))
                {
                    // leaveOpen keeps the response stream open after the archive is disposed. The
                    // archive is disposed at the end of this block, before the connection, which
                    // finishes the zip.
                    using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);

                    // Ids that are missing or not accessible are only logged and left out of the
                    // zip; only stream failures reach report.txt. With ids 5, 7 and 9 where 5 is
                    // missing, 7 is outside the group and 9 fails to open, the zip holds just
                    // report.txt.
                    foreach (var id in ids)
                    {
                        var recording = await _recordings.GetRecordingById(id, conn, cancellationToken);
                        if (recording == null)
                        {
                            _logger.LogWarning("Recording {Id} isn't found", id);
                            continue;
                        }
                        if (allowedDNs != null && !IsRecordingAccessible(allowedDNs, recording))
                        {
                            _logger.LogWarning("Recording {Id} isn't allowed", id);
                            continue;
                        }

                        // Opening the stream is kept in its own try so a failure skips just this
                        // recording, while errors during copying are left to end the whole
                        // response.
                        System.IO.Stream? fileStream = null;

                        try
                        {
                            fileStream = recording.GetStream();
                        }
                        catch (Exception x)
                        {
                            _logger.LogWarning(x, "Recording {Id} is failed to download: {Message}", id, x.Message);
                            report.AppendLine("Recording is failed to download:");
                            report.AppendLine($"Url:`{recording.RecordingUrl}`, `{recording.Participants.ElementAtOrDefault(0)?.DisplayName}` - `{recording.Participants.ElementAtOrDefault(1)?.DisplayName}`");
                            continue;
                        }

                        using (fileStream)
                        {
                            // The download is audited before the entry is written, and the entry
                            // is named after the file name in the recording URL.
                            this._auditLog.AuditAction(AuditActionType.DOWNLOAD, CfgItemType.RECORDING, recording.RecordingUrl);
                            var zipEntry = archive.CreateEntry(Path.GetFileName(recording.RecordingUrl));
                            await using var zipStream = zipEntry.Open();
                            await fileStream.CopyToAsync(zipStream, cancellationToken);
                        }
                    }

                    // The report entry is added only when at least one recording failed to open,
                    // after all recording entries.
                    if (report.Length > 0)
                    {
                        var zipEntry = archive.CreateEntry("report.txt");
                        await using var zipStream = zipEntry.Open();
                        await zipStream.WriteAsync(Encoding.UTF8.GetBytes(report.ToString()), cancellationToken);
                    }
                }
            }, null, "recordings.zip");
        }

        [HttpGet]
        [Filters.AllowTokenInQuery("access_token", false)]
        [Authorize(Policy = "X.Reports")]
        public async Task<IActionResult> DownloadRecording([FromServices] ITenant tenant, int recId, CancellationToken cancellationToken)
        {
            // The tenant check matches the zip download: only common and group tenants get
            // through.
            if (tenant is not (CommonTenant or GroupTenant))
            {
                return Forbid();
            }

            // Missing ids and recordings outside the group both return 400 with a warning key
            // rather than 404 or 403.
            var recording = await _recordings.GetRecordingById(recId, cancellationToken);
            if (recording == null)
            {
                return BadRequest("WARNINGS.XAPI.FILE_NOT_FOUND");
            }

            if (tenant is GroupTenant)
            {
                // A group tenant needs at least one participant extension in common with its group
                // members.
                using var groups = tenant.GetAll<Group>().GetDisposer();
                var allowedExtension = groups.SelectMany(g => g.GroupMembers).Select(m => m.DN.Number).Intersect(recording.Participants.Select(p => p.Dn));

                if (!allowedExtension.Any())
                {
                    return BadRequest("WARNINGS.XAPI.FILE_NOT_ACCESSIBLE");
                }
            }

            // A dry run only confirms the file can be reached: it returns true or a warning,
            // writes no audit entry and sends no data.
            if (HttpContext.Request.Headers.HasDryRunHeader())
            {
                try
                {
                    if (await recording.Exists(cancellationToken))
                    {
                        return Ok(true);
                    }

                    return BadRequest("WARNINGS.XAPI.FILE_NOT_FOUND");
                }
                catch (Exception e)
                {
                    _logger.LogWarning("Dry run: {Message}", e.Message);
                    return BadRequest("WARNINGS.XAPI.FILE_NOT_FOUND");
                }
            }
            else
            {
                // The audit entry is written before GetStream, so a failed open is still audited
                // before the catch turns it into a 400.
                try
                {
                    this._auditLog.AuditAction(AuditActionType.DOWNLOAD, CfgItemType.RECORDING, recording.RecordingUrl);
                    // The last argument turns on range processing, so clients can ask for parts of
                    // the file.
                    return File(recording.GetStream(), "audio/x-wav", Path.GetFileName(recording.RecordingUrl), true);
                }
                catch (Exception e)
                {
                    _logger.LogWarning("Download recording: {Message}", e.Message);
                    return BadRequest("WARNINGS.XAPI.FILE_NOT_FOUND");
                }
            }
        }

        [HttpGet]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public IActionResult GetRecordingRepositorySettings()
        {
            return Ok(LoadXRecordingRepositorySettings());
        }

        /// <summary>
        /// Builds the current settings from phone system parameters and custom properties. Disk
        /// space is measured at the configured recording path, and archiving counts as enabled when
        /// the archive remote storage reports it is configured.
        /// </summary>
        private Models.Recordings.XRecordingRepositorySettings LoadXRecordingRepositorySettings()
        {
            return new Models.Recordings.XRecordingRepositorySettings
            {
                RecordingsQuota = CustomProperties.GetRecordingsQuota(_phoneSystem),
                AutoDeleteRecordingEnabled = _phoneSystem.GetParameter(ParameterDefinitions.RecordingAutoDeleteEnabled),
                AutoDeleteRecordingDays = CustomProperties.GetRecordingAutoDeleteDays(_phoneSystem),
                RecordingPath = CustomProperties.GetRecordingPath(_phoneSystem),
                RecordingUsedSpace = _phoneSystem.GetRecordingsUsedSpace(),
                RecordingDiskSpace = QuotaRangeAttribute.GetTotalDiskSpace(CustomProperties.GetRecordingPath(_phoneSystem), _systemInformationService),
                IsRecordingArchiveEnabled = _remoteStorageFactory(_BRIVOLIA.Filesystem.RemoteStorageSubsystem.REC).IsConfigured()
            };
        }

        [HttpPost]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public IActionResult SetRecordingRepositorySettings([Required, FromODataBody] Models.Recordings.XRecordingRepositorySettings settings)
        {
            ModelStack modelStack = new ModelStack(ModelState);

            // The path is checked only when it is sent: it is refused on a hosted system and when
            // the location is not suitable.
            string? recordingsPath = settings.RecordingPath;
            if (recordingsPath != null)
            {
                if (this._phoneSystem.IsHosted3CX())
                {
                    modelStack.AddModelError("RecordingPath", "WARNINGS.XAPI.INVALID");
                }

                if (!Utilities.IsSuitableLocation(recordingsPath))
                {
                    modelStack.AddModelError("RecordingPath", "WARNINGS.XAPI.INVALID_PATH");
                }
            }

            // ModelState is checked before any setting is written, so a rejected request changes
            // nothing.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The settings are captured before any change so the audit entry can record both old
            // and new values.
            var logData = LoadXRecordingRepositorySettings();

            // Each setting is written only when present in the request, so a partial body leaves
            // the other settings as they were.
            int? recordingsQuota = settings.RecordingsQuota;
            if (recordingsQuota != null)
            {
                int quota = recordingsQuota.Value;

                CustomProperties.SetRecordingsQuota(this._phoneSystem, quota);

                // Setting the quota to 0 also deletes the StopRecordings parameter.
                if (quota == 0)
                {
                    _phoneSystem.DeleteParameter(ParameterDefinitions.StopRecordings.Name);
                }
            }

            string? path = settings.RecordingPath;
            if (path != null)
            {
                CustomProperties.SetRecordingPath(this._phoneSystem, path);
            }

            bool? autoDelete = settings.AutoDeleteRecordingEnabled;
            if (autoDelete != null)
            {
                bool autoDeleteEnabled = autoDelete.Value;

                this._phoneSystem.SetParameter(ParameterDefinitions.RecordingAutoDeleteEnabled, autoDeleteEnabled);
            }

            int? autoDeleteDays = settings.AutoDeleteRecordingDays;
            if (autoDeleteDays != null)
            {
                int autoDeleteAfterDays = autoDeleteDays.Value;

                CustomProperties.SetRecordingAutoDeleteDays(this._phoneSystem, autoDeleteAfterDays);
            }

            this._auditLog.AuditUpdate(CfgItemType.RECORDING_PREFERENCES, null, logData, settings);

            return NoContent();
        }

        [HttpPost]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public void PurgeLocal()
        {
            _operationsService.DeleteLocal();
        }

        [HttpPost]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public void PurgeArchive()
        {
            _operationsService.DeleteArchived();
        }

        [HttpPost]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public void Archive()
        {
            _operationsService.ArchiveAll();
        }

        [HttpPost]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public async Task<IActionResult> BulkRecordingsDelete([Required, FromODataBody] IEnumerable<int> ids, [FromServices] NpgsqlDataSource dataSource, CancellationToken cancellationToken)
        {
            var log = new List<string>();

            await using var conn = await dataSource.OpenConnectionAsync(cancellationToken);

            foreach (var id in ids)
            {
                var recording = await _recordings.GetRecordingById(id, conn, cancellationToken);
                if (recording != null)
                {
                    await recording.Delete(conn);
                    log.Add(recording.AuditName());
                    continue;
                }

                // The first id with no recording ends the request with 404 at that point, and the
                // remaining ids are not processed.
                this._auditLog.AuditBatchDelete(CfgItemType.RECORDING, log);
                return NotFound();
            }

            this._auditLog.AuditBatchDelete(CfgItemType.RECORDING, log);

            return NoContent();
        }

        [HttpPost]
        [Authorize(Policy = nameof(GenericUtilsNet.PolicyName.XRecordings))]
        public IActionResult BulkRecordingsArchive([Required, FromODataBody] IEnumerable<int> ids, CancellationToken cancellationToken)
        {
            // The ids are copied into an array for the operations service; this endpoint writes no
            // audit entry itself.
            _operationsService.Archive(ids.ToArray(), cancellationToken);

            return NoContent();
        }
    }
}
