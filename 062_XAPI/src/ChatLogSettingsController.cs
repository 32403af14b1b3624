/*
 * Reads and updates chat retention settings: the number of days before chats close automatically,
 * the number of months before they are purged, and whether remote storage for chat transcripts is
 * configured. Both retention values are stored as text phone-system parameters, where "0" is the
 * value written for an unset one. Patch rewrites both parameters on every call and then audits the
 * settings from before and after the change. The remote storage flag is only reported and is never
 * written here.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;

using ExtensionUtils;

using ConfigurationManagementModel;

using GenericUtilsNet;

using SOLLAVEX.Configuration;


using _BRIVOLIA.AuditLog;

using XAPI.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.OData.ModelBuilder;


using _BRIVOLIA.Filesystem;

namespace XAPI;

[Route("xapi/v1")]
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public class ChatLogSettingsController : ODataController
{   
    private readonly IPhoneSystem phoneSystem;
    private readonly Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageFactory;
    private readonly IRequestAudit auditLog;

    public ChatLogSettingsController(
        IPhoneSystem _phoneSystem, 
        Func<RemoteStorageSubsystem, IRemoteStorageService> _remoteStorageFactory,
        IRequestAudit _auditLog)
    {
        this.phoneSystem = _phoneSystem;
        this.remoteStorageFactory = _remoteStorageFactory;
        this.auditLog = _auditLog;
    }

    #region API methods
    public ActionResult<XAPI.Models.XChatLogSettings> Get()
    {
        return GetSettings();
    }

    private XAPI.Models.XChatLogSettings GetSettings()
    {
        // The TryParse results are ignored, so a missing or non-numeric parameter reads as 0.
        int.TryParse(this.phoneSystem.GetParameterValue(ParameterDefinitions.AutoCloseChatParam.Name), out var autoClose);
        int.TryParse(this.phoneSystem.GetParameterValue(ParameterDefinitions.AutoPurgeChatParam.Name), out var autoPurge);

        // The factory returns the storage service for the subsystem passed to it; here that is the
        // chat transcript store.
        var remoteStorageService = this.remoteStorageFactory(RemoteStorageSubsystem.CHAT);
        var configured = remoteStorageService.IsConfigured();

        return new XAPI.Models.XChatLogSettings
        {
            AutoCloseDays = autoClose,
            AutoClearMonths = autoPurge,
            RemoteStorageEnabled = configured
        };
    }

    public IActionResult Patch([FromBody, Required] Delta<XAPI.Models.XChatLogSettings> delta)
    {
        // Taken before any parameter is written so the audit compares true before and after
        // values.
        var initialSettings = this.GetSettings();
        var settings = delta.GetInstance();

        if (!TryValidateModel(settings))
        {
            return BadRequest(ModelState);
        }

        if (settings.AutoCloseDays is { } autoClose)
        {
            phoneSystem.SetParameter(ParameterDefinitions.AutoCloseChatParam, autoClose.ToString());
        }

        // A property left out of the patch is also null in the instance, so omitting AutoCloseDays
        // resets the parameter to "0" rather than leaving it unchanged.
        if (settings.AutoCloseDays is null)
        {
            phoneSystem.SetParameter(ParameterDefinitions.AutoCloseChatParam, "0");
        }

        if (settings.AutoClearMonths is { } autoPurge)
        {
            phoneSystem.SetParameter(ParameterDefinitions.AutoPurgeChatParam, autoPurge.ToString());
        }

        // The same rule applies here: an absent or null AutoClearMonths stores "0".
        if (settings.AutoClearMonths is null)
        {
            phoneSystem.SetParameter(ParameterDefinitions.AutoPurgeChatParam, "0");
        }

        const AuditGenericType auditEntryType = AuditGenericType.ChatSettingsTab;
        auditLog.AuditUpdate(auditEntryType, null, initialSettings, settings);

        return NoContent();
    }
    #endregion
}
