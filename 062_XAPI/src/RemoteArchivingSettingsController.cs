/*
 * Serves the administrator's archive settings. GET reads the storage location and, for backups,
 * recordings, voicemails, faxes and chats, each type's enabled flag, folder, schedule and
 * archiving state. Patch applies a partial update inside one phone-system batch: it validates and
 * writes the location, then merges and writes each type's changes. It then rejects two enabled
 * types that share a folder, checks or creates each remote folder, and only then commits and
 * audits. Every failure returns before Commit, so none of the batched writes is committed by this
 * code. The four Archive actions start a manual run for one type by notifying a parameter.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Configuration.Services;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Filesystem.GoogleBuckets;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;
using static ExtensionUtils.PhonesystemExtensions;
using LocationSettings = _BRIVOLIA.Filesystem.LocationSettings;

namespace XAPI;

/// <summary>
/// Admin-only and hidden from API descriptions; the injected phone system is both the settings
/// store and the source of the batch every write in Patch goes through.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public sealed class RemoteArchivingSettingsController(
    ILogger<RemoteArchivingSettingsController> _logger,
    IPhoneSystem _phoneSystem,
    _BRIVOLIA.Filesystem.IFilesystemFactory _filesystemFactory,
    _BRIVOLIA.AuditLog.IRequestAudit _auditLog) : ODataController
{
    [HttpGet]
    [EnableQuery]
    public ActionResult<XRemoteArchivingSettings> Get()
    {
        // The password is concealed because these settings go straight back to the caller.
        return Ok(LoadSettings(true));
    }

    /// <summary>
    /// concealPassword only reaches the location conversion. Patch passes false so that
    /// current.Location still carries the real password when it is merged and written back.
    /// </summary>
    private XRemoteArchivingSettings LoadSettings(bool concealPassword)
    {
        var location = LocationSettings.Read(_phoneSystem, false).ToXapiLocationSettings(concealPassword);

        var result = new XRemoteArchivingSettings
        {
            Location = location,
            Backups = Load(RemoteStorageSubsystem.BACKUP, 3),
            Recordings = Load(RemoteStorageSubsystem.REC, 7),
            Voicemails = Load(RemoteStorageSubsystem.VMAIL, 7),
            Faxes = Load(RemoteStorageSubsystem.FAX, 7),
            Chats = Load(RemoteStorageSubsystem.CHAT, 7)
        };

        return result;
    }

    /// <summary>
    /// daysDefault is handed to GetSchedule unchanged; LoadSettings passes 3 for backups and 7 for
    /// every other type.
    /// </summary>
    private XArchiveSubsystem Load(RemoteStorageSubsystem subsystem, int? daysDefault)
    {
        var result = new XArchiveSubsystem 
        { 
            Enabled = RemoteStorageService.IsEnabled(_phoneSystem, subsystem),
            Folder = RemoteStorageService.GetFolder(_phoneSystem, subsystem),
            ScheduleDays = RemoteStorageService.GetSchedule(_phoneSystem, subsystem, daysDefault),
            Archiving = RemoteStorageService.IsArchiving(_phoneSystem, subsystem)
        };

        return result;
    }

    /// <summary>
    /// Registered as POST despite its name. Sections the client leaves out come back null from
    /// GetInstance, and the location merge and Update both treat null as "keep the stored value".
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Patch(
        [FromBody][Required] Delta<XRemoteArchivingSettings> delta,
        CancellationToken cancellationToken)
    {
        XRemoteArchivingSettings update;
        IOMTransaction tran;

        if (!TryValidateModel(update = delta.GetInstance()))
            return BadRequest(ModelState);

        using (tran = _phoneSystem.CreateBatch("RemoteArchivingSettings"))
        {
            // Loaded inside the batch so every merge, duplicate check and audit compares against
            // the stored values.
            XRemoteArchivingSettings current = LoadSettings(false);
            LocationSettings model;

            var locationUpdate = update.Location;
            if (locationUpdate is not null)
            {
                var location = locationUpdate.Patch(current.Location);
                ModelStack stack = new(ModelState, string.Empty);

                // Only a LocalPath that differs from the stored one is rejected, so a client that
                // echoes back the current value still passes.
                if (locationUpdate.LocalPath is not null && _phoneSystem.IsHosted3CX())
                {
                    // LocalPath cannot be changed on our cloud instances
                    if (current.Location?.LocalPath != locationUpdate.LocalPath)
                    {
                        stack.AddModelError(nameof(locationUpdate.LocalPath), "WARNINGS.XAPI.INVALID");
                    }
                }

                // The location check only runs when nothing has failed yet, so an update already
                // rejected is never checked against storage.
                if (ModelState.IsValid)
                    await LocationExtension.Validate(_logger, stack.Next("Location"), _filesystemFactory, location, default);

                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // A location that passes validation is written into the batch first; the folder
                // checks below then run against this new location, not the stored one.
                model = location.ToLocationSettings();
                LocationSettings.Write(_phoneSystem, model, tran);
            }
            else model = current.Location.ToLocationSettings();

            try
            {
                // Shared by all five Duplicate calls in this order. For example, with backups and
                // recordings both enabled and set to "archive", the recording check fails and the
                // request is rejected.
                HashSet<string> folders = [];

                var filesystem = _filesystemFactory.CreateFileSystem(model);

                // Opened once at the location's ActualPath; ValidatePath creates any missing
                // archive folder beneath it.
                var folder = filesystem.OpenFolder(model.ActualPath);

                // Backups pass no auto-delete parameter, so enabling them never touches a cleanup
                // setting.
                var backup = Update(RemoteStorageSubsystem.BACKUP, current.Backups, update.Backups, default, tran);

                if (Duplicate(backup, folders))
                {
                    ModelState.AddModelError(nameof(XArchiveSubsystem.Folder), "WARNINGS.XAPI.DUPLICATE");
                    return BadRequest(ModelState);
                }

                // The cleanup parameter is only passed on a remote location, so enabling archiving
                // on local storage leaves auto-delete as it is.
                var recording = Update(RemoteStorageSubsystem.REC, current.Recordings, update.Recordings,
                    model.Remote ? ParameterDefinitions.RecordingAutoDeleteEnabled.Name : default, tran);

                if (Duplicate(recording, folders))
                {
                    ModelState.AddModelError(nameof(XArchiveSubsystem.Folder), "WARNINGS.XAPI.DUPLICATE");
                    return BadRequest(ModelState);
                }

                var voicemail = Update(RemoteStorageSubsystem.VMAIL, current.Voicemails, update.Voicemails,
                    model.Remote ? ParameterDefinitions.VoicemailAutoDeleteEnabled.Name : default, tran);

                if (Duplicate(voicemail, folders))
                {
                    ModelState.AddModelError(nameof(XArchiveSubsystem.Folder), "WARNINGS.XAPI.DUPLICATE");
                    return BadRequest(ModelState);
                }

                var fax = Update(RemoteStorageSubsystem.FAX, current.Faxes, update.Faxes,
                    model.Remote ? ParameterDefinitions.FaxAutoCleanup.Name : default, tran);

                if (Duplicate(fax, folders))
                {
                    ModelState.AddModelError(nameof(XArchiveSubsystem.Folder), "WARNINGS.XAPI.DUPLICATE");
                    return BadRequest(ModelState);
                }

                var chat = Update(RemoteStorageSubsystem.CHAT, current.Chats, update.Chats,
                    model.Remote ? ParameterDefinitions.AutoPurgeChatParam.Name : default, tran);

                if (Duplicate(chat, folders))
                {
                    ModelState.AddModelError(nameof(XArchiveSubsystem.Folder), "WARNINGS.XAPI.DUPLICATE");
                    return BadRequest(ModelState);
                }

                // Backups are checked even when disabled; the other types only when enabled. The
                // first failure throws and skips the checks after it.
                await ValidatePath(model, filesystem, folder, backup, cancellationToken, nameof(XRemoteArchivingSettings.Backups), true);
                await ValidatePath(model, filesystem, folder, recording, cancellationToken, nameof(XRemoteArchivingSettings.Recordings));
                await ValidatePath(model, filesystem, folder, voicemail, cancellationToken, nameof(XRemoteArchivingSettings.Voicemails));
                await ValidatePath(model, filesystem, folder, fax, cancellationToken, nameof(XRemoteArchivingSettings.Faxes));
                await ValidatePath(model, filesystem, folder, chat, cancellationToken, nameof(XRemoteArchivingSettings.Chats));
            }
            catch (Exception ex)
            {
                // ValidatePath prefixes its messages with the section name, so the caller sees,
                // for example, "Recordings: ..." in the problem response.
                _logger.LogError("RemoteArchivingSettings: {Message}", ex.Message);
                return Problem(ex.Message);
            }

            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The flag is cleared in the same batch once the update supplies a recordings or
            // backups folder, or switches the location to Local.
            if (_phoneSystem.GetParameter(ParameterDefinitions.RemoteConfigurationRequired))
            {
                if (update.Recordings?.Folder is not null
                    || update.Backups?.Folder is not null
                    || update.Location?.FileSystemType is FileSystemType.Local)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.RemoteConfigurationRequired, false, tran);
                }
            }

            using IOMTransactionResult? result = tran.Commit();
            // A non-empty Explanation means the commit failed; the request returns a problem and
            // the audit entry is not written.
            if (result is not null && !string.IsNullOrEmpty(result.Explanation))
            {
                _logger.LogError("Failed to commit transaction {Reason}", result.Explanation);
                return Problem(result.Explanation);
            }

            // Written only after a successful commit, recording the values loaded before the patch
            // alongside the submitted update.
            _auditLog.AuditUpdate(AuditGenericType.XapiSetting, null, current, update);

            return NoContent();
        }
    }

    /// <summary>
    /// Disabled sections, empty folders and "/" never count. Otherwise HashSet.Add returns false
    /// for a folder already taken, so "faxes" used a second time is reported as a duplicate.
    /// </summary>
    private static bool Duplicate(XArchiveSubsystem section, HashSet<string> folders)
    {
        var result = section.Enabled.GetValueOrDefault()
            && !string.IsNullOrEmpty(section.Folder)
            && section.Folder != "/"
            && !folders.Add(section.Folder);

        return result;
    }

    /// <summary>
    /// Each field is applied only when present, both to the returned record and to the batch. The
    /// record goes on to the duplicate and path checks, so a section left out is still checked with
    /// its stored values.
    /// </summary>
    private XArchiveSubsystem Update(RemoteStorageSubsystem subsystem, XArchiveSubsystem? current, XArchiveSubsystem? update, string? autoDeleteParameter, IOMTransaction tran)
    {
        if (update is null)
            return current!;

        if (update.Enabled is not null)
        {
            var enabled = update.Enabled.GetValueOrDefault();

            current = current! with { Enabled = enabled };
            RemoteStorageService.SetEnabled(_phoneSystem, subsystem, enabled, tran);

            // Enabling archiving sets the auto-delete parameter to "0" in the same batch;
            // disabling leaves it untouched.
            if (enabled && autoDeleteParameter is not null)
            {
                // Auto-archiving and manual cleaning cannot be used at the same time
                _phoneSystem.SetParameter(autoDeleteParameter, "0", tran);
            }
        }

        if (update.Folder is not null)
        {
            var path = update.Folder;

            // For example, "/recordings/" is stored as "recordings". "/" alone is kept as it is,
            // because trimming it would leave an empty string.
            if (path is not "/")
            {
                // normalizing path (trimming '/' symbols)
                path = path.Trim('/');
            }

            current = current! with { Folder = path };
            RemoteStorageService.SetFolder(_phoneSystem, subsystem, path, tran);
        }

        if (update.ScheduleDays is not null)
        {
            var days = update.ScheduleDays.Value;

            current = current! with { ScheduleDays = days };
            RemoteStorageService.SetSchedule(_phoneSystem, subsystem, days, tran);
        }

        return current!;
    }

    /// <summary>
    /// Does nothing for local locations or for a missing folder. Every failure is rethrown as an
    /// Exception whose message starts with subitem; Patch turns it into a problem response.
    /// </summary>
    private async Task ValidatePath(LocationSettings location, IFilesystem filesystem, IFolder baseFolder, XArchiveSubsystem archive, CancellationToken cancellationToken, string subitem, bool backup = false)
    {
        if (location.Remote && archive.Folder is not null && (backup || archive.Enabled!.Value))
        {
            // The full remote path is built only for the existence check and the logs; creation
            // uses the folder name relative to baseFolder.
            var path = filesystem.Combine(location.ActualPath, archive.Folder);

            try
            {
                if (await filesystem.ValidatePath(path, cancellationToken))
                {
                    _logger.LogTrace("Validated remote path {Path}", path);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("RemoteArchivingSettings.{Item}: {Message}", subitem, ex.Message);
                throw new Exception($"{subitem}: {ex.Message}");
            }

            // When the existence check returns false on a GbFileSystem at the root, the code
            // reports an error and never tries to create the folder.
            if (filesystem is GbFileSystem && location.ActualPath == "/")
                throw new Exception($"{subitem}: the folder doesn't start with a bucket name (or permission denied)");

            try
            {
                _logger.LogTrace("Need to create remote folder {Path}", path);
                // Created as a subfolder of the folder Patch opened at ActualPath, so
                // archive.Folder is relative to that location.
                await baseFolder.CreateSubfolderAsync(archive.Folder, cancellationToken);
            }
            catch (ODataError) when (location.ActualPath == "/")
            {
                // An ODataError while creating at the root "/" gets its own message; any other
                // failure keeps the original message behind the section prefix.
                throw new Exception($"{subitem}: the folder doesn't start with a root folder name (or permission denied)");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to create remote folder {{Path}}: {{Message}}", path, ex.Message);
                throw new Exception($"{subitem}: {ex.Message}");
            }
        }
    }

    [HttpPost]
    public IActionResult ArchiveRecordings()
    {
        // Only types with remote archiving enabled can be started by hand; any other type gets a
        // problem response.
        if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.REC))
        {
            // The audit entry and trace are only written when NotifyParameter returns true, but
            // the response is 204 either way.
            if (_phoneSystem.NotifyParameter(ParameterDefinitions.ManualArchiveRec, true))
            {
                _auditLog.AuditAction(AuditActionType.Archive, CfgItemType.SubsystemRecordings);
                _logger.LogTrace("Archiving recordings");
            }

            return NoContent();
        }

        // The same check, notify and audit pattern repeats below for chats, faxes and voicemail,
        // each with its own manual-archive parameter and audit item.
        return Problem("Remote archiving is not configured for this data type");
    }

    [HttpPost]
    public IActionResult ArchiveChats()
    {
        if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.CHAT))
        {
            if (_phoneSystem.NotifyParameter(ParameterDefinitions.ManualArchiveChat, true))
            {
                _auditLog.AuditAction(AuditActionType.Archive, AuditGenericType.Chats);
                _logger.LogTrace("Archiving chats");
            }

            return NoContent();
        }

        return Problem("Remote archiving is not configured for this data type");
    }

    [HttpPost]
    public IActionResult ArchiveFaxes()
    {
        if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.FAX))
        {
            if (_phoneSystem.NotifyParameter(ParameterDefinitions.ManualArchiveFax, true))
            {
                _auditLog.AuditAction(AuditActionType.Archive, CfgItemType.SubsystemFax);
                _logger.LogTrace("Archiving faxes");
            }

            return NoContent();
        }

        return Problem("Remote archiving is not configured for this data type");
    }

    [HttpPost]
    public IActionResult ArchiveVoicemail()
    {
        if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.VMAIL))
        {
            if (_phoneSystem.NotifyParameter(ParameterDefinitions.ManualArchiveMail, true))
            {
                _auditLog.AuditAction(AuditActionType.Archive, CfgItemType.SubsystemMail);
                _logger.LogTrace("Archiving voicemail");
            }

            return NoContent();
        }

        return Problem("Remote archiving is not configured for this data type");
    }
}
