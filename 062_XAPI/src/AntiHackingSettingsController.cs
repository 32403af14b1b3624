/*
 * Reads and writes nine intrusion-protection parameters stored in the phone system and moves them
 * through an XAntiHackingSettings model. GET builds the model from the stored values. POST takes a
 * partial delta and validates it. It then snapshots the stored values, writes only the fields the
 * client supplied inside one batch, and commits. An audit entry comparing the snapshot with the
 * request is written only when the commit reports no explanation. GetSavedSettings is shared by
 * both paths, so its parameter keys must match the ones Patch writes.
 */
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI
{
    /// <summary>
    /// Hidden from generated API descriptions, and callable only by users who satisfy the "X.Admin"
    /// authorization policy.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class AntiHackingSettingsController : ODataController
    {
        private IPhoneSystem _phoneSystem;
        private IRequestAudit _audit;

        /// <summary>
        /// Both services come from dependency injection and are shared by every action of this
        /// request.
        /// </summary>
        public AntiHackingSettingsController(IPhoneSystem _phoneSystem, IRequestAudit _audit)
        {
            this._phoneSystem = _phoneSystem;
            this._audit = _audit;
        }

        [HttpGet]
        public IActionResult Get()
        {
            return Ok(GetSavedSettings());
        }

        /// <summary>
        /// Although named Patch, this action answers POST; the Delta records which properties the
        /// client actually sent.
        /// </summary>
        [HttpPost]
        public IActionResult Patch([FromBody, Required] Delta<XAntiHackingSettings> delta)
        {

            // Properties the client did not send keep their default, which is null for these
            // nullable fields, so the HasValue checks below skip them; for example, a body of only
            // {"HackBarrierRed": 5} writes just PsHackBarrierRed.
            var updatedValue = delta.GetInstance();
            // Failing annotation validation returns 400 with the model state before anything is
            // read or written.
            if (!TryValidateModel(updatedValue))
            {
                return BadRequest(ModelState);
            }

            // Taken before the batch opens, so the audit compares against the values as they were
            // before this request.
            var originalValue = GetSavedSettings();

            // Every SetParameter call passes this batch, so the writes take effect together at
            // Commit; the using disposes the batch on every exit, including the early Problem
            // return.
            using (var batch = _phoneSystem.CreateBatch("AntiHackingSettingsUpdate"))
            {
                //UPDATE SETTINGS

                //Security defence program
                if (updatedValue.SecurityDefenseProgram.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsSecurityDefenseProgram, updatedValue.SecurityDefenseProgram.Value, batch);
                }

                //Hack authentication requests
                if (updatedValue.HackAuthRequests.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsHackAuthRequests, updatedValue.HackAuthRequests.Value, batch);
                }

                //Hack challenge requests
                if (updatedValue.HackChallengeRequests.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsHackChallengeRequests, updatedValue.HackChallengeRequests.Value, batch);
                }

                //Hack Blacklist Duration
                if (updatedValue.HackBlacklistDuration.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsHackBlacklistDuration, updatedValue.HackBlacklistDuration.Value, batch);
                }

                //Hack Barrier Green
                if (updatedValue.HackBarrierGreen.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsHackBarrierGreen, updatedValue.HackBarrierGreen.Value, batch);
                }

                //Hack Barrier Amber
                if (updatedValue.HackBarrierAmber.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsHackBarrierAmber, updatedValue.HackBarrierAmber.Value, batch);
                }

                //Hack Barrier Red
                if (updatedValue.HackBarrierRed.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsHackBarrierRed, updatedValue.HackBarrierRed.Value, batch);
                }

                //Max Request Per Period
                if (updatedValue.MaxRequestPerPeriod.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsC2cMaxRequestPerPeriod, updatedValue.MaxRequestPerPeriod.Value, batch);
                }

                //Throttle Period Length
                if (updatedValue.ThrottlePeriodLength.HasValue)
                {
                    _phoneSystem.SetParameter(ConfigurationManagementModel.CustomProperties.PsC2cThrottlePeriodLength, updatedValue.ThrottlePeriodLength.Value, batch);
                }                


                // A null result or an empty Explanation counts as success; any explanation text is
                // returned as a Problem response and no audit entry is written.
                var txResult = batch.Commit();
                using (txResult)
                {
                    if ((txResult != null) && (!string.IsNullOrEmpty(txResult.Explanation)))
                    {
                        return Problem(txResult.Explanation);
                    }

                    // updatedValue holds only the supplied fields, so unsent settings appear as
                    // null here while originalValue carries their saved values.
                    _audit.AuditUpdate(ExtensionUtils.CfgItemType.Unknown, null, originalValue, updatedValue, null/* extraInfo */);
                    return NoContent();
                }
            }
        }

        /// <summary>
        /// Reads each parameter by the same key Patch writes, producing a fully populated model
        /// that serves as both the GET response and the audit baseline.
        /// </summary>
        private XAntiHackingSettings GetSavedSettings()
        {
            return new XAntiHackingSettings()
            {
                SecurityDefenseProgram = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsSecurityDefenseProgram),

                HackAuthRequests = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsHackAuthRequests),

                HackChallengeRequests = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsHackChallengeRequests),

                HackBlacklistDuration = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsHackBlacklistDuration),

                HackBarrierGreen = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsHackBarrierGreen),

                HackBarrierAmber = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsHackBarrierAmber),

                HackBarrierRed = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsHackBarrierRed),

                MaxRequestPerPeriod = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsC2cMaxRequestPerPeriod),

                ThrottlePeriodLength = _phoneSystem.GetParameter(ConfigurationManagementModel.CustomProperties.PsC2cThrottlePeriodLength),
            };
        }

    }
}
