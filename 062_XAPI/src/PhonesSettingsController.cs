/*
 * Exposes the phone system's global desk-phone settings as one OData resource that admins can read
 * or partially update. Get builds a fresh snapshot from stored parameters through ToXAPI. Patch
 * validates the incoming delta, writes each supplied field to the phone system, and records a
 * single audit entry comparing the old and new snapshots. Turning the multi-firmware option on or
 * off also wipes all stored firmware through the firmware manager.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using XAPI.Models;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Firmwares;
using GenericUtilsNet;
using static SOLLAVEX.Configuration.Templates.TemplatesFactory;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = Policies.ADMIN)]
    public class PhonesSettingsController : ODataController
    {
        private IPhoneSystem phoneSystem;

        public PhonesSettingsController(IPhoneSystem phoneSystem)
        {
            this.phoneSystem = phoneSystem;
        }

        /// <summary>
        /// Every call reads live values, so each snapshot reflects the current store. The
        /// provisioning-secret flag comes from IsSecureProvisioning rather than from a parameter
        /// definition.
        /// </summary>
        private XPhonesSettings ToXAPI()
            => new()
            {
                CustomDNDProfile = phoneSystem.GetParameter(ParameterDefinitions.CustomDNDProfile),
                PhoneAllowMultiFirmwares = phoneSystem.GetParameter(ParameterDefinitions.PhoneAllowMultiFirmwares),
                AllowMultiQueueRingtones = phoneSystem.GetParameter(ParameterDefinitions.AllowMultiQueueRingtones),
                UseRpcForLocalPhones = phoneSystem.GetParameter(ParameterDefinitions.UseRpcForLocalPhones),
                UseProvisioningSecret = phoneSystem.IsSecureProvisioning(),
                AutoCleanupFirmware = phoneSystem.GetParameter(ParameterDefinitions.FirmwareAutoCleanup),
                YealinkUpdateInterval = phoneSystem.GetParameter(ParameterDefinitions.PhonebookUpdateYealink),
                FanvilUpdateInterval = phoneSystem.GetParameter(ParameterDefinitions.PhonebookUpdateFanvil),
                GrandstreamUpdateInterval = phoneSystem.GetParameter(ParameterDefinitions.PhonebookUpdateGrandstream),
                SnomUpdateInterval = phoneSystem.GetParameter(ParameterDefinitions.PhonebookUpdateSnom)
            };

        public IActionResult Get()
        {
            return Ok(ToXAPI());
        }

        /// <summary>
        /// Properties the client left out stay null on the delta instance, and the null checks
        /// below skip them, so only sent fields are written.
        /// </summary>
        public IActionResult Patch([FromBody, Required] Delta<XPhonesSettings> delta, [FromServices] IRequestAudit auditLog, [FromServices] IFirmwareManager firmwareManager)
        {
            XPhonesSettings src = delta.GetInstance();
            // Validation runs before anything is written, so a rejected request leaves every
            // setting unchanged.
            if (!TryValidateModel(src))
            {
                return BadRequest(ModelState);
            }
            // before holds the pre-change state for the audit log. mid is a copy that receives the
            // patch, so before is never altered.
            var before = ToXAPI();
            var mid = before with { };

            // Applying only the changed properties to the copy yields the after-state used for
            // auditing. The writes below use src instead.
            delta.Patch(mid);

            // Firmware is deleted only when the stored value actually flips. For example, sending
            // true while it is already true keeps all firmware.
            if (src.PhoneAllowMultiFirmwares is { } allowMulti)
                if (phoneSystem.GetParameter(ParameterDefinitions.PhoneAllowMultiFirmwares) != allowMulti)
                {
                    phoneSystem.SetParameter(ParameterDefinitions.PhoneAllowMultiFirmwares, allowMulti);
                    // This runs after the new value is stored, so the wipe follows the setting
                    // change.
                    firmwareManager.DeleteAll();
                }
            // A null profile is skipped, but an empty string is still written.
            if (src.CustomDNDProfile is string dnd)
                phoneSystem.SetParameter(ParameterDefinitions.CustomDNDProfile, dnd);
            if (src.AllowMultiQueueRingtones is { } multiRingtoneAllowed)
                phoneSystem.SetParameter(ParameterDefinitions.AllowMultiQueueRingtones, multiRingtoneAllowed);
            if (src.UseRpcForLocalPhones is { } initiateCallFromPhone)
                phoneSystem.SetParameter(ParameterDefinitions.UseRpcForLocalPhones, initiateCallFromPhone);
            // Secure provisioning has its own setter on the phone system rather than a plain
            // parameter.
            if (src.UseProvisioningSecret is { } useProvisioningSecret)
                phoneSystem.SetSecureProvisioning(useProvisioningSecret);
            if (src.AutoCleanupFirmware is { } autoCleanupFirmware)
                phoneSystem.SetParameter(ParameterDefinitions.FirmwareAutoCleanup, autoCleanupFirmware);
            if (src.YealinkUpdateInterval is { } yealinkUpdateInterval)
                phoneSystem.SetParameter(ParameterDefinitions.PhonebookUpdateYealink, yealinkUpdateInterval);
            if (src.FanvilUpdateInterval is { } fanvilUpdateInterval)
                phoneSystem.SetParameter(ParameterDefinitions.PhonebookUpdateFanvil, fanvilUpdateInterval);
            if (src.GrandstreamUpdateInterval is { } grandstreamUpdateInterval)
                phoneSystem.SetParameter(ParameterDefinitions.PhonebookUpdateGrandstream, grandstreamUpdateInterval);
            if (src.SnomUpdateInterval is { } snomUpdateInterval)
                phoneSystem.SetParameter(ParameterDefinitions.PhonebookUpdateSnom, snomUpdateInterval);

            // If the patch only resends current values, parameters are still written but no audit
            // entry is made.
            if (!before.Equals(mid))
                auditLog.AuditUpdate(CfgItemType.OtherSetting, null, before, mid);

            return NoContent();
        }
    }
}
