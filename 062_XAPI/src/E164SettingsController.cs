/*
 * Reads and partially updates the phone number formatting parameters kept in phoneSystem. Get assembles
 * the stored parameters into an XE164Settings. Patch writes only the fields the client supplied,
 * all in one batch, and audits through audit only after the batch commits without an explanation.
 * Changing the international code also rewrites the list of not-allowed country codes, which gets
 * its own audit entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;

using System.ComponentModel.DataAnnotations;

using SOLLAVEX.Configuration;

using XAPI.Models;
using _BRIVOLIA.AuditLog;
using ConfigurationManagementModel;
using ExtensionUtils;

namespace XAPI;

/// <summary>
/// Updates E164 settings
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public sealed class E164SettingsController : ODataController
{
    private readonly IPhoneSystem phoneSystem;
    private readonly IRequestAudit audit;

    /// <summary>
    /// Initializes a new instance of the <see cref="E164SettingsController"/> class.
    /// </summary>
    /// <param name="_phoneSystem">The <see cref="IPhoneSystem"/></param>
    /// <param name="_audit">The <see cref="IRequestAudit"/></param>
    public E164SettingsController(IPhoneSystem _phoneSystem, IRequestAudit _audit)
    {
        phoneSystem = _phoneSystem;
        audit = _audit;
    }

    /// <summary>
    /// Gets the E164 settings
    /// </summary>
    /// <returns>The settings</returns>
    [HttpGet]
    public IActionResult Get()  => Ok(GetSavedSettings());
    /// <summary>
    /// Modifies the E164 settings
    /// </summary>
    /// <param name="delta">The <see cref="Delta{XE164Settings}"/></param>
    /// <returns>The action result</returns>
    [HttpPost]
    public IActionResult Patch([FromBody][Required] Delta<XE164Settings> delta)
    {
        // GetInstance returns the patched instance, so fields the client left out stay null and
        // are skipped by the null checks below.
        XE164Settings settings = delta.GetInstance();
        if (!TryValidateModel(settings))
        {
            return BadRequest(ModelState);
        }
        // Read before the batch, so it serves both as the fallback for Enabled and as the old
        // state in the audit.
        XE164Settings savedSettings = GetSavedSettings();
        // If the effective Enabled is false, whether sent as false or omitted while stored as
        // false, every other field is dropped. Example: {Enabled:false, AreaCode:"20"} writes only
        // E164Enabled, while {AreaCode:"20"} with Enabled stored as false writes nothing. When
        // both sides are null the comparison is not true, so no reset happens.
        if ((settings.Enabled ?? savedSettings.Enabled) == false)
        {
            settings = new XE164Settings ()
            {
                Enabled = settings.Enabled
            };
        }
        // Every parameter write below goes into this batch and takes effect together at Commit.
        using var trans = phoneSystem.CreateBatch("E164SettingsUpdate");
        if (settings.Enabled != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.E164Enabled, settings.Enabled.Value, trans);
        }
        if (settings.CountryCode != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.CountryCode, settings.CountryCode, trans);
        }
        if (settings.CountryName != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.CountryIndexName, settings.CountryName, trans);
        }
        if (settings.RemoveCountryCode != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.RemoveCountryCode, settings.RemoveCountryCode.Value, trans);
        }
        if (settings.RemoveAreaCode != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.RemoveAreaCode, settings.RemoveAreaCode.Value, trans);
        }
        if (settings.AreaCode != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.AreaCode, settings.AreaCode, trans);
        }
        if (settings.NationalCode != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.NationalPrefix, settings.NationalCode, trans);
        }
        if (settings.Prefix != null)
        {
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.Prefix, settings.Prefix, trans);
        }
        string[]? prevCodes = null;
        string[]? newCodes = null;
        if (settings.InternationalCode != null)
        {
            // Read before the commit, so it holds the list in force before this request.
            prevCodes = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.NotAllowedCountryCodes);
            // The new not-allowed list is derived from the new international code by
            // ReplaceCountryExitCodes and is written in the same batch.
            newCodes = phoneSystem.ReplaceCountryExitCodes(settings.InternationalCode);
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.InternationalPrefix, settings.InternationalCode, trans);
            phoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.NotAllowedCountryCodes, newCodes, trans);
        }
        using var result = trans.Commit();
        // A non-empty Explanation stops the request: Problem answers with status 500 and the
        // explanation, and no audit entry is written.
        if (result != null && !string.IsNullOrEmpty(result.Explanation))
        {
            return Problem(result.Explanation);
        }
        // Audits the saved settings against the applied ones, which after a reset hold only
        // Enabled.
        audit.AuditUpdate(CfgItemType.E164Params, null, savedSettings, settings);
        // Both values stay null unless InternationalCode was supplied, so this second entry is
        // considered only for requests that set it.
        if (prevCodes != newCodes)
        {
            audit.AuditUpdate(AuditGenericType.Parameter, GenericUtilsNet.ParameterDefinitions.NotAllowedCountryCodes.Name, prevCodes, newCodes);
        }
        return NoContent();
    }

    /// <summary>
    /// Fills every field from its stored parameter. The not-allowed code list is not part of these
    /// settings, which is why Patch audits it separately.
    /// </summary>
    private XE164Settings GetSavedSettings()
    {
        return new()
        {
            Enabled = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.E164Enabled),
            CountryCode = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.CountryCode),
            CountryName = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.CountryIndexName),
            RemoveCountryCode = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.RemoveCountryCode),
            RemoveAreaCode = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.RemoveAreaCode),
            AreaCode = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.AreaCode),
            NationalCode = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.NationalPrefix),
            InternationalCode = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.InternationalPrefix),
            Prefix = phoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.Prefix)
        };
    }
}
