/*
 * Reads and updates the local and external codec lists, each stored as a phone-system parameter.
 * Patch validates the request, saves the old values, writes whichever lists were supplied through
 * one batch, and commits that batch. Only a commit that returns no explanation leads to the audit
 * entry and a 204 response; otherwise the explanation is returned as a problem response.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Immutable;
using System;


using _BRIVOLIA.AuditLog;

using ExtensionUtils;
using GenericUtilsNet;

using SOLLAVEX.Configuration;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public sealed class CodecsSettingsController : ODataController
{
    #region Initialization
    private IPhoneSystem phoneSystem;

    public CodecsSettingsController(
        IPhoneSystem _phoneSystem)
    {
        this.phoneSystem = _phoneSystem;
    }
    #endregion

    #region API methods
    [HttpGet]
    public ActionResult<XAPI.Models.XCodecsSettings> Get()
    {
        return this.GetSavedSettings();
    }

    [HttpPatch]
    public ActionResult Patch([FromBody, Required] Delta<XAPI.Models.XCodecsSettings> delta, [FromServices] IRequestAudit auditor)
    {
        var newSettings = delta.GetInstance();
        if (!TryValidateModel(newSettings))
        {
            return BadRequest(ModelState);
        }

        // Taken after validation but before the batch, so the audit gets the values that were in
        // place before the change.
        var oldSettings = GetSavedSettings();

        // Both writes go through batch t and take effect together at commit. The using block
        // disposes the batch on every exit, including the Problem return.
        using (var t = phoneSystem.CreateBatch("CodecsSettingsUpdate"))
        {
            if (newSettings.LocalCodecList is { } localCodecList)
            {
                phoneSystem.SetParameter(ParameterDefinitions.MsLocalCodecList, localCodecList, t);
            }

            if (newSettings.ExternalCodecList is { } externalCodecList)
            {
                phoneSystem.SetParameter(ParameterDefinitions.MsExternalCodecList, externalCodecList, t);
            }

            using (var tRes = t.Commit())
            {
                // A null commit result, or one with an empty explanation, is treated as success.
                if (tRes != null && !String.IsNullOrEmpty(tRes.Explanation))
                {
                    return Problem(tRes.Explanation);
                }

                auditor.AuditUpdate(CfgItemType.CodecSettings, null, oldSettings, newSettings);
                return NoContent();
            }
        }
    }
    #endregion

    /// <summary>
    /// Shared by Get and by Patch, which uses it for the audit's old values.
    /// </summary>
    XAPI.Models.XCodecsSettings GetSavedSettings() =>
        new()
        {
            LocalCodecList = this.phoneSystem.GetParameter(ParameterDefinitions.MsLocalCodecList),
            ExternalCodecList = this.phoneSystem.GetParameter(ParameterDefinitions.MsExternalCodecList)
        };
}
