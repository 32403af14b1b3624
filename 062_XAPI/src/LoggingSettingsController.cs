/*
 * Reads and patches phone system parameters for log retention and logging level, mapping them to
 * and from `XLoggingSettings`. `Get` builds the view from `GetParameter`. `Patch` writes only the
 * fields the client set, then audits the full previous view against the patch object.
 */
using System.ComponentModel.DataAnnotations;
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public class LoggingSettingsController : ODataController
{
    private IPhoneSystem PhoneSystem;
    private IRequestAudit _auditLog;

    public LoggingSettingsController(IPhoneSystem PhoneSystem, IRequestAudit AuditLog)
    {
        this.PhoneSystem = PhoneSystem;
        _auditLog = AuditLog;
    }

    /// <summary>
    /// Used both as the `Get` result and as the before-image in `Patch`.
    /// </summary>
    private XLoggingSettings ToXAPI() => new XLoggingSettings()
    {
        KeepLogs = this.PhoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.KeepBackupLogs),
        LoggingLevel = this.PhoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.SystemLoggingLevel),
        KeepLogsDays = this.PhoneSystem.GetParameter(GenericUtilsNet.ParameterDefinitions.KeepLogsDays)
    };
    
    public IActionResult Get()
    {
        return Ok(ToXAPI());
    }
    
    
    public IActionResult Patch([FromBody, Required]  Delta<XLoggingSettings> delta)
    {
        XLoggingSettings arg = delta.GetInstance();
        // Read before any `SetParameter` call so that the audit holds the values as they were.
        XLoggingSettings prev = ToXAPI();
        // A null field means the setting was not supplied, and its parameter is left untouched.
        if (arg.KeepLogs != null)
        {
            bool value = arg.KeepLogs.GetValueOrDefault();
            this.PhoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.KeepBackupLogs, value, null);
        }

        if (arg.LoggingLevel != null)
        {
            var newSysLoggingValue = arg.LoggingLevel.GetValueOrDefault();
            // The CM log verbosity is derived from the system level: 0 maps to 1, and any other
            // level n maps to 2n, so level 2 gives 4. Both parameters are written together so they
            // stay in step.
            var newCmLoggingValue = newSysLoggingValue == 0 ? 1 : 2 * newSysLoggingValue;
            this.PhoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.SystemLoggingLevel, newSysLoggingValue, null);
            this.PhoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.CmLogVerbosity, newCmLoggingValue, null);
        }

        if (arg.KeepLogsDays != null)
        {
            var value = arg.KeepLogsDays.GetValueOrDefault();
            this.PhoneSystem.SetParameter(GenericUtilsNet.ParameterDefinitions.KeepLogsDays, value, null);
        }
        
        _auditLog.AuditUpdate(AuditGenericType.LoggingSettings,null,prev,arg);
        
        return NoContent();
    }
}
