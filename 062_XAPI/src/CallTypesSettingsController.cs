/*
 * Exposes the phone system's call-type prefixes and digit lengths for local, national, mobile and
 * international calls as one settings entity. Get converts the stored values into the API model.
 * Patch validates the submitted instance, converts it back and reads the old values. It then saves
 * and records the change in the audit log. The two directions are copies field by field, and only
 * the save direction replaces nulls with empty strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using ExtensionUtils.CallTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Models.Reports;

namespace XAPI;

[Authorize(Policy = "X.Admin")]
[ElectronCorsPolicy]
[ApiExplorerSettings(IgnoreApi = true)]
public class CallTypesSettingsController : ODataController
{
    private IPhoneSystem _reportService;
    private IRequestAudit _auditor;
    public CallTypesSettingsController(IPhoneSystem _reportService, IRequestAudit _auditor)
    {
        this._reportService = _reportService;
        this._auditor = _auditor;
    }

    [EnableQuery]
    public IActionResult Get()
    {
        return Ok(ToXAPI(_reportService.GetCallTypes()));
    }

    public IActionResult Patch([FromBody, Required] Delta<XCallTypesSettings> delta)
    {
        // Only the submitted instance is saved, not a merge with the stored values, so a category
        // left out of the request is saved with empty fields.
        var newSettings = delta.GetInstance();

        if (!TryValidateModel(newSettings))
            return BadRequest(ModelState);

        var converted = ToPhoneSystem(newSettings);
        // The old values are read before saving so the audit can record both the before and the
        // after state.
        var oldCallTypes = _reportService.GetCallTypes();
        try
        {
            _reportService.SaveCallTypes(converted);
            _auditor.AuditUpdate(AuditGenericType.CallTypes, "CallTypes", oldCallTypes, converted);
        }
        catch (Exception ex)
        {
            // A failure in saving or auditing becomes a 400 with the exception message; if the
            // save throws, nothing is audited.
            return BadRequest(ex.Message);
        }

        return NoContent();
    }

    static UiCallTypesInfo ToPhoneSystem(XCallTypesSettings model)
    {
        return new UiCallTypesInfo()
        {
            Local = InfoToPhoneSystem(model.Local),
            National = InfoToPhoneSystem(model.National),
            Mobile = InfoToPhoneSystem(model.Mobile),
            International = InfoToPhoneSystem(model.International)
        };
    }

    /// <summary>
    /// A null category or field becomes an empty string; an omitted Mobile is saved with an empty
    /// Prefix and an empty DigitsLength.
    /// </summary>
    static UiCallTypeInfo InfoToPhoneSystem(XCallTypeInfo model)
    {
        return new UiCallTypeInfo()
        {
            Prefix = model?.Prefix ?? "",
            DigitsLength = model?.DigitsLength ?? ""
        };
    }

    static XCallTypesSettings ToXAPI(UiCallTypesInfo callTypesInfo)
    {
        return new XCallTypesSettings()
        {
            Local = InfoToXAPI(callTypesInfo.Local),
            National = InfoToXAPI(callTypesInfo.National),
            Mobile = InfoToXAPI(callTypesInfo.Mobile),
            International = InfoToXAPI(callTypesInfo.International)
        };
    }

    /// <summary>
    /// Values are copied unchanged, so the client sees exactly what the phone system stores.
    /// </summary>
    static XCallTypeInfo InfoToXAPI(UiCallTypeInfo callTypeInfo)
    {
        return new XCallTypeInfo()
        {
            Prefix = callTypeInfo.Prefix,
            DigitsLength = callTypeInfo.DigitsLength
        };
    }
}
