/*
 * Serves system-wide call handling settings to admins: GET returns the current values, and POST
 * applies only the supplied fields inside one named batch, then commits and audits.
 * GetSavedSettings reads every parameter and is used both for GET and for the pre-update snapshot.
 * Two values are stored in a different form than they are shown: the busy monitor flag as a dial
 * code string and the hot-desking logout time as a 24-hour "hh:mm" string, each converted on write
 * and converted back on read.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Reports.Extensions;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class GeneralSettingsForPbxController : ODataController
    {
        private IPhoneSystem _phoneSystem;
        private readonly IRequestAudit _auditor;

        public GeneralSettingsForPbxController(IPhoneSystem _phoneSystem, IRequestAudit _auditor)
        {
            this._phoneSystem = _phoneSystem;
            this._auditor = _auditor;
        }

        /// <summary>
        /// Returns the Configuration of the PBX
        /// </summary>
        /// <response code="200">OK</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="403">User is not Administrator</response>
        /// <response code="404">Not Found</response>
        [HttpGet]
        public IActionResult Get()
        {
            return Ok(GetSavedSettings());
        }

        /// <summary>
        /// Updates one or more Configuration settings of the PBX
        /// </summary>
        /// <response code="204">No Content</response>
        /// <response code="400">Bad Request</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="403">User is not Administrator</response>
        /// <response code="404">Not Found</response>
        [HttpPost]
        public IActionResult Patch([FromBody][Required] Delta<XGeneralSettingsForPbx> delta)
        {
            // Fields left null are not written, so a partial body changes only the parameters it
            // carries.
            XGeneralSettingsForPbx settings = delta.GetInstance();

            // Validation runs before any batch is opened, so a rejected request changes nothing.
            if (!TryValidateModel(settings))
            {
                return BadRequest(ModelState);
            }

            // Snapshot taken before the writes so the audit holds the old values.
            var previousSettings = GetSavedSettings();

            using (var tx = _phoneSystem.CreateBatch("GeneralSettingsForPbxUpdate"))
            {
                if (settings.AllowFwdToExternal.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.AllFWToExtFrmGrp, settings.AllowFwdToExternal.Value, tx);
                }

                if (settings.PlayBusy.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.BusyPrompt, settings.PlayBusy.Value, tx);
                }

                if (settings.EnableVMenuOutboundCalls.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.EnOutCallsVM, settings.EnableVMenuOutboundCalls.Value, tx);
                }

                // Null means "not supplied"; an empty string is written as it is.
                if (settings.OperatorExtension != null)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.OperatorExt, settings.OperatorExtension, tx);
                }

                if (settings.LimitCallPickup.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.LimitPickupToGroup, settings.LimitCallPickup.Value, tx);
                }

                if (settings.DisableOutboundCallsOutOfficeHours.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.DisableOutbInOutHours, settings.DisableOutboundCallsOutOfficeHours.Value, tx);
                }

                if (settings.BusyMonitor.HasValue)
                {
                    // Stored as "1" when on and as an empty string when off; GetSavedSettings
                    // reports true for any non-empty stored value.
                    _phoneSystem.SetParameter(ParameterDefinitions.DialCodeBusyMonitor, settings.BusyMonitor.Value ? "1" : "", tx);
                }

                if (settings.BusyMonitorTimeout.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.BusyMonitorTimeout, settings.BusyMonitorTimeout.Value, tx);
                }

                // Uses a dedicated setter rather than a ParameterDefinitions entry, read back
                // through GetScheduledReportGenerationTime.
                if (settings.ScheduledReportGenerationTime.HasValue)
                {
                    _phoneSystem.SetScheduledReportGenerationTime(settings.ScheduledReportGenerationTime.Value, tx);
                }

                if (settings.HDAutoLogoutEnabled.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.HotDeskingAutoLogout, settings.HDAutoLogoutEnabled.Value, tx);
                }

                if (settings.HDAutoLogoutTime.HasValue)
                {
                    // The custom "hh" format writes only the hours component, so 17:30 is stored
                    // as "17:30" and a span of one day and two hours as "02:00".
                    _phoneSystem.SetParameter(ParameterDefinitions.HotDeskingAutoLogoutTime, settings.HDAutoLogoutTime.Value.ToString(@"hh\:mm"), tx);
                }

                // A non-empty Explanation from the commit gives a Problem response, and the audit
                // is then skipped.
                using (var result = tx.Commit())
                {
                    if (result != null && !string.IsNullOrEmpty(result.Explanation))
                    {
                        return Problem(result.Explanation);
                    }

                    _auditor.AuditUpdate(CfgItemType.GeneralSettingsForPbx, null, previousSettings, settings);
                }
            }

            return NoContent();
        }

        private XGeneralSettingsForPbx GetSavedSettings()
        {
            // Every field is filled, so GET always returns a complete object.
            return new XGeneralSettingsForPbx
            {
                AllowFwdToExternal = _phoneSystem.GetParameter(ParameterDefinitions.AllFWToExtFrmGrp),
                PlayBusy = _phoneSystem.GetParameter(ParameterDefinitions.BusyPrompt),
                EnableVMenuOutboundCalls = _phoneSystem.GetParameter(ParameterDefinitions.EnOutCallsVM),
                OperatorExtension = _phoneSystem.GetParameter(ParameterDefinitions.OperatorExt),
                LimitCallPickup = _phoneSystem.GetParameter(ParameterDefinitions.LimitPickupToGroup),
                DisableOutboundCallsOutOfficeHours = _phoneSystem.GetParameter(ParameterDefinitions.DisableOutbInOutHours),
                BusyMonitor = !string.IsNullOrEmpty(_phoneSystem.GetParameter(ParameterDefinitions.DialCodeBusyMonitor)),
                BusyMonitorTimeout = _phoneSystem.GetParameter(ParameterDefinitions.BusyMonitorTimeout),
                ScheduledReportGenerationTime = _phoneSystem.GetScheduledReportGenerationTime(),
                HDAutoLogoutEnabled = _phoneSystem.GetParameter(ParameterDefinitions.HotDeskingAutoLogout),
                HDAutoLogoutTime = From24HourString(_phoneSystem.GetParameter(ParameterDefinitions.HotDeskingAutoLogoutTime))
            };
        }

        /// <summary>
        /// Reverses the "hh:mm" format used by Patch; null, empty or unparsable values such as
        /// "7:30" give TimeSpan.Zero, so they show as 00:00.
        /// </summary>
        private static TimeSpan From24HourString(string value)
        {
            if (TimeSpan.TryParseExact(value, @"hh\:mm", DateTimeFormatInfo.InvariantInfo, out var span))
            {
                return span;
            }

            return TimeSpan.Zero;
        }
    }
}
