/*
 * Serves admin-only endpoints that read the voicemail configuration from the phone system, apply
 * partial updates to it, list transcription languages and purge unarchived voicemails. Reads go
 * through GetSavedSettings, which builds a snapshot from phone system parameters and the voicemail
 * remote storage service. Patch validates the incoming delta and compares it against that
 * snapshot. It stages the changes in one named batch, commits once, and then audits the old
 * snapshot against the request. The purge runs as a long-running operation that deletes voicemail
 * records in chunks and then triggers the used-space job.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Filesystem;
using CsvHelper;
using ExtensionUtils;
using GenericUtilsNet;
using Google;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Identity.Client;
using Microsoft.OData.ModelBuilder;
using Quartz;
using System.Linq;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;
using ConfigurationManagementModel;
using System.ComponentModel.DataAnnotations;
using QuareZa;
using SOLLAVEX.Configuration;

namespace XAPI
{

    [Authorize(Policy = "X.Admin")]
    [ElectronCorsPolicy]
    [ApiExplorerSettings(IgnoreApi = true)]
    public sealed class VoicemailSettingsController : ODataController
    {
        IPhoneSystem _phoneSystem;
        ILicenseService _license;
        IRequestAudit _auditLog;
        private readonly IRemoteStorageService _remoteStorage;

        public VoicemailSettingsController(IPhoneSystem _phoneSystem, ILicenseService _license,
            IRequestAudit _auditLog,
            Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageFactory)
        {
            this._phoneSystem = _phoneSystem;
            this._license = _license;
            this._auditLog = _auditLog;
            // The factory is called once per controller instance with the Voicemail subsystem, so
            // RemoteStorageEnabled reports on voicemail storage only.
            this._remoteStorage = remoteStorageFactory(RemoteStorageSubsystem.VMAIL);
        }

        [HttpGet]
        [EnableQuery]
        public ActionResult<IEnumerable<LanguageItem>> GetTranscribeLanguages()
        {
            return Ok(CustomProperties.GetTranscribeLanguages(_phoneSystem));
        }

        [HttpGet]
        [EnableQuery]
        public ActionResult<XVoicemailSettings> Get()
        {
            // Passing true asks ConcealedPassword.Create to conceal the transcription secret in
            // the response; Patch passes false instead.
            return GetSavedSettings(true);
        }

        [HttpPost]
        public ActionResult Patch([FromBody, Required] Delta<XVoicemailSettings> delta)
        {
            // Properties not sent in the request stay null on this instance, and every block below
            // treats null as leave unchanged.
            var model = delta.GetInstance();
            // The check short-circuits, so the extension check in TryCustomValidateModel runs only
            // when attribute validation has passed.
            if (!TryValidateModel(model) || !TryCustomValidateModel(model))
            {
                return BadRequest(ModelState);
            }
            var savedSettings = GetSavedSettings(false);
            // Without a Professional or Enterprise license, the engine is forced to None whatever
            // was sent, and the next block then clears the region, secret and language as well.
            if (!_license.IsProfessional && !_license.IsEnterprise)
            {
                model.TranscribeEngine = TranscribeEngine.None;
            }
            // A missing engine falls back to the saved one. For example, a request that sends only
            // a region while the saved engine is None has that region cleared, so nothing is
            // written for it.
            var transcribeEngine = model.TranscribeEngine ?? savedSettings.TranscribeEngine;
            if (transcribeEngine == TranscribeEngine.None)
            {
                model.TranscribeRegion = null;
                model.TranscribeSecretKey = null;
                model.TranscribeLanguage = null;
            }
            // Parameter changes are staged here and take effect only at Commit; the voicemail
            // number call below is not given this batch.
            using var batch = _phoneSystem.CreateBatch("VoiceMailSettingsUpdate");

            // An explicit false deletes the warning parameter, and GetSavedSettings reports a
            // missing or empty parameter as disabled.
            if (model.SendEmailQuotaEnabled == false)
            {
                _phoneSystem.DeleteParameter(ParameterDefinitions.VoicemailSendEmailQuota, batch);
            }
            else if (model.SendEmailQuotaEnabled == true || (savedSettings.SendEmailQuotaEnabled == true && model.SendEmailQuotaPercentage.HasValue))
            {
                // The percentage is written when the request enables the warning, or when it was
                // already enabled and a percentage is sent. Enabling without a percentage stores
                // the parameter default. For example, if the saved warning is enabled, a request
                // of {SendEmailQuotaPercentage: 80} stores 80; if it is disabled, the same request
                // writes nothing.
                _phoneSystem.SetParameter(ParameterDefinitions.VoicemailSendEmailQuota, model.SendEmailQuotaPercentage ?? ParameterDefinitions.VoicemailSendEmailQuota.DefaultValue, batch);
            }

            if (model.Quota.HasValue)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.VoicemailQuota, model.Quota.Value, batch);
                // A quota of zero also removes the StopVMRecordings parameter in the same batch.
                if (model.Quota == 0)
                {
                    _phoneSystem.DeleteParameter(ParameterDefinitions.StopVMRecordings, batch);
                }
            }

            if (model.MinDuration.HasValue)
            {
                _phoneSystem.SetParameter<int>(ParameterDefinitions.VoicemailMinDuration, model.MinDuration.Value, batch);
            }

            if (model.Extension != null)
            {
                PhoneSystemExtension.SetVMailNumber(_phoneSystem, model.Extension);
            }

            if (model.AutoDeleteEnabled.HasValue)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.VoicemailAutoDeleteEnabled, model.AutoDeleteEnabled.Value, batch);
            }
            // Days are written only when auto-delete is on, taking the sent flag or else the
            // stored one. For example, {AutoDeleteDays: 30} with a stored flag of false is
            // ignored.
            if (model.AutoDeleteDays.HasValue
                && (model.AutoDeleteEnabled ?? _phoneSystem.GetParameter(ParameterDefinitions.VoicemailAutoDeleteEnabled)))
            {
                _phoneSystem.SetParameter<int>(ParameterDefinitions.VoicemailAutoDeleteAfterDays, model.AutoDeleteDays.Value, batch);
            }

            if (model.TranscribeEngine != null)
            {
                _phoneSystem.SetTranscriptionEngine(model.TranscribeEngine.Value, batch);
            }

            if (model.TranscribeRegion != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.VoicemailTranscribeRegion, model.TranscribeRegion, batch);
            }

            // A null wrapper or a null Value leaves the stored secret as it is.
            var tmpSecret = model.TranscribeSecretKey?.Value;
            if (tmpSecret != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.VoicemailTranscribeSecret, tmpSecret, batch);
            }

            if (model.TranscribeLanguage != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.VoicemailTranscribeLanguage, model.TranscribeLanguage, batch);
            }
            using var deployResult = batch.Commit();
            // A non-empty explanation from the commit becomes a problem response, and no audit
            // entry is written.
            if (deployResult != null && !String.IsNullOrEmpty(deployResult.Explanation))
            {
                return Problem(deployResult.Explanation);
            }
            // The audit compares the snapshot read before the commit with the request model, not
            // with a fresh read.
            _auditLog.AuditUpdate(CfgItemType.VoicemailSettings, null, savedSettings, model);
            return NoContent();
        }

        /// <summary>
        /// Builds the settings snapshot from individual phone system parameters;
        /// SendEmailQuotaEnabled is derived from whether the quota parameter is non-empty rather
        /// than stored separately.
        /// </summary>
        private XVoicemailSettings GetSavedSettings(bool concealPasswords)
        {
            var transcribeKey = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailTranscribeSecret);
            return new XVoicemailSettings()
            {
                UsedSpace = _phoneSystem.GetVMailUsedSpace(),
                SendEmailQuotaEnabled = _phoneSystem.HasNonEmptyParameter(ParameterDefinitions.VoicemailSendEmailQuota),
                SendEmailQuotaPercentage = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailSendEmailQuota),
                Quota = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailQuota),
                Extension = PhoneSystemExtension.GetVMailNumber(_phoneSystem),
                MinDuration = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailMinDuration),
                AutoDeleteEnabled = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailAutoDeleteEnabled),
                AutoDeleteDays = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailAutoDeleteAfterDays),
                TranscribeRegion = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailTranscribeRegion),
                TranscribeSecretKey = ConcealedPassword.Create(transcribeKey, concealPasswords),
                TranscribeLanguage = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailTranscribeLanguage),
                TranscribeEngine = _phoneSystem.GetTranscriptionEngine(),
                RemoteStorageEnabled = _remoteStorage.IsConfigured()
            };
        }

        /// <summary>
        /// Rejects a voicemail number that another DN uses, unless it is already the current
        /// voicemail number. Any emergency number is rejected even when it is unchanged. The error
        /// is recorded in ModelState under Extension.
        /// </summary>
        private bool TryCustomValidateModel(XVoicemailSettings model)
        {
            var isValid = true;
            if (model.Extension != null)
            {
                var oldVMailNumber = PhoneSystemExtension.GetVMailNumber(_phoneSystem);
                if ((model.Extension != oldVMailNumber && _phoneSystem.IsUsedDN(model.Extension))
                    || _phoneSystem.GetEmergencyNumbers().Contains(model.Extension))
                {
                    ModelState.AddModelError(nameof(model.Extension), "WARNINGS.XAPI.ALREADY_IN_USE");
                    isValid = false;
                }
            }
            return isValid;
        }

        [HttpPost]
        public ActionResult DeleteAllUserVoicemails(
            [FromServices] IScheduler scheduler,
            [FromServices] ILongRunningOperations operations)
        {

            // The work runs inside the delegate handed to TryStart under this method's name; the
            // endpoint answers NoContent immediately.
            operations.TryStart(nameof(DeleteAllUserVoicemails), async () =>
            {
                const int MaximumBatchSize = 1000;
                // The statistics snapshot is disposed when the delegate completes.
                using var stats = _phoneSystem.InitializeStatistics("S_VOICEMAIL").GetDisposer();
                // Only records whose pv_archived field is not "1" are deleted; the list is
                // materialized so it can be sliced by index.
                var vmWithoutArchive = stats
                    .Where(stat => stat["pv_archived"] != "1")
                    .ToList();
                // Deletes in chunks of at most 1000, each committed separately. For example, 2500
                // records give batches of 1000, 1000 and 500.
                for (int index = 0; index < vmWithoutArchive.Count; index += MaximumBatchSize)
                {
                    using var batch = _phoneSystem.CreateBatch(nameof(DeleteAllUserVoicemails));
                    batch.AppendDelete(vmWithoutArchive.GetRange(index, Math.Min(MaximumBatchSize, vmWithoutArchive.Count - index)).ToArray());
                    using var result = batch.Commit();
                }
                _auditLog.AuditAction(AuditActionType.Execute, CfgItemType.VoicemailSettings);
                // The audit entry is written before this one-minute wait, after which the Quartz
                // job keyed VMAIL_USED_SPACE is triggered.
                await Task.Delay(TimeSpan.FromMinutes(1));
                await scheduler.TriggerJob(new JobKey("VMAIL_USED_SPACE"));
            });

            return NoContent();
        }
    }
}
