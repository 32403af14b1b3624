/*
 * Exposes the phone system's call-record (CDR) logging settings to admins through OData. Get
 * collects the current values into one snapshot, and Patch writes back only the properties the
 * request sets, then records an audit entry comparing the snapshot taken before the writes with
 * the request's settings. The enabled fields live in the phone system as a single template string
 * such as "Call ^From_10^,^To^\r\n". FormatCDRFilds builds that string and ParseCDRFields reads it
 * back, and both take the separator from GetDelimiter, so the current remove-comma-delimiters
 * setting decides how fields are joined and split.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Collections.Immutable;
using System;
using System.Globalization;
using System.Linq;


using _BRIVOLIA.AuditLog;

using ConfigurationManagementModel;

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
public class CDRSettingsController : ODataController
{
    IPhoneSystem phoneSystem;
    IRequestAudit auditLog;

    public CDRSettingsController(
        IPhoneSystem _phoneSystem,
        IRequestAudit _auditLog)
    {
        this.phoneSystem = _phoneSystem;
        this.auditLog = _auditLog;
    }

    #region API methods
    public ActionResult<XAPI.Models.XCDRSettings> Get()
    {
        return GetSettings();
    }

    /// <summary>
    /// Builds the current settings snapshot; Patch also calls this before any write so the audit
    /// entry gets the old values.
    /// </summary>
    private XAPI.Models.XCDRSettings GetSettings()
    {
        return new()
        {
            Enabled = this.phoneSystem.GetParameter(ParameterDefinitions.CDREnable),
            LogType = this.phoneSystem.GetCDRLogType(),
            LogSize = this.phoneSystem.GetCDRLogSize(),
            SocketIpAddress = this.phoneSystem.GetCDRAddress(),
            SocketPort = this.phoneSystem.GetCDRPort(),
            RemoveCommaDelimiters = this.phoneSystem.GetRemoveCommaDelimitersFromCdrString(),
            EnabledFields = this.GetSettingsEnabledCDRFields().ToArray(),
            PossibleFields = this.phoneSystem.GetCDRPossibleFields(),
        };
    }

    public ActionResult Patch([FromBody, Required] Delta<XAPI.Models.XCDRSettings> delta)
    {
        // Must run before any setter below, otherwise the audit would record the new values as the
        // old ones.
        var oldSettings = this.GetSettings();

        var settings = delta.GetInstance();

        if (!TryValidateModel(settings))
        {
            return BadRequest(ModelState);
        }

        // A null property means the request did not set it, so that setting is left unchanged.
        if (settings.Enabled is { } enabled)
        {
            phoneSystem.SetParameter(ParameterDefinitions.CDREnable, enabled);
        }

        if (settings.LogType is { } logType)
        {
            phoneSystem.SetCDRLogType(logType);
        }

        if (settings.LogSize is { } logSize)
        {
            phoneSystem.SetCDRLogSize(logSize);
        }

        if (settings.SocketIpAddress is { } socketIpAddress)
        {
            phoneSystem.SetCDRAddress(socketIpAddress);
        }

        if (settings.SocketPort is { } socketPort)
        {
            phoneSystem.SetCDRPort(socketPort);
        }

        // This write happens before the field string is built below, so FormatCDRFilds reads the
        // new delimiter choice through GetDelimiter.
        if (settings.RemoveCommaDelimiters is { } removeCommaDelimiters)
        {
            var storedFields = settings.EnabledFields is null
                ? ParseCDRFields(phoneSystem.GetCDRString()) : null;
            phoneSystem.SetRemoveCommaDelimitersFromCdrString(removeCommaDelimiters);
            if (storedFields is { })
            {
                phoneSystem.SetCDRString(FormatCDRFilds(storedFields));
            }
        }

        // The supplied list replaces the whole stored template in the given order. Entries missing
        // a Name or a Length are skipped without error, and any name not among the possible fields
        // ends the request with 400.
        if (settings.EnabledFields is { } enabledFields)
        {
            var possibleFields = phoneSystem.GetCDRPossibleFields();
            var fields = new List<(string, int)>();
            var modelStack = new XAPI.Validators.ModelStack(this.ModelState, "");
            foreach (var enabledField in enabledFields)
            {
                var name = enabledField.Name;
                if (name is { } && enabledField.Length is { } length)
                {
                    if (!possibleFields.Contains(name))
                    {
                        modelStack.AddModelError(name, "WARNINGS.XAPI.INVALID");
                        return BadRequest(this.ModelState);
                    }
                    fields.Add((name, length));
                }
            }
            // An empty or fully skipped list yields "", which clears the stored template.
            var cdrString = FormatCDRFilds(fields);
            phoneSystem.SetCDRString(cdrString);
        }

        auditLog.AuditUpdate(CfgItemType.CDRRecordSettings, null, oldSettings, settings);

        return NoContent();
    }
    #endregion

    /// <summary>
    /// Reads the enabled fields back out of the stored template. A zero Length means the field was
    /// stored without a size suffix.
    /// </summary>
    private IEnumerable<XAPI.Models.XCDRSettingsField> GetSettingsEnabledCDRFields()
    {
        var cdrString = phoneSystem.GetCDRString();
        var enabledFields = ParseCDRFields(cdrString);

        return enabledFields.Select(f => new XAPI.Models.XCDRSettingsField
        {
            Name = f.Item1,
            Length = f.Item2,
        });
    }

    private string GetDelimiter()
    {
        return this.phoneSystem.GetRemoveCommaDelimitersFromCdrString()
            ? " " : ",";
    }

    /// <summary>
    /// Example: fields ("From",10) and ("To",0) with the comma delimiter give "Call
    /// ^From_10^,^To^\r\n". Names not in the possible list are dropped here as well, and if nothing
    /// remains the result is "".
    /// </summary>
    private string FormatCDRFilds(IEnumerable<(string FieldName, int Length)> fields)
    {
        var possibleFields = this.phoneSystem.GetCDRPossibleFields();
        var formattedCdrFields = string.Join(GetDelimiter(),
            fields
                .Where(f => possibleFields.Contains(f.FieldName))
                .Select(FormatCDRField));
        if (!string.IsNullOrWhiteSpace(formattedCdrFields))
        {
            return ("Call " + formattedCdrFields) + "\r\n";
        }
        return "";
    }

    /// <summary>
    /// A length of 0 writes the bare name with no "_length" suffix. The invariant culture keeps
    /// digits culture-neutral so ParseCDRField can read them back.
    /// </summary>
    static string FormatCDRField((string FieldName, int Length) field)
    {
        if (field.Length == 0)
        {
            return "^" + field.FieldName + "^";
        }
        return $"^{field.FieldName}_{field.Length.ToString(CultureInfo.InvariantCulture)}^";
    }

    (string FieldName, int Length)[] ParseCDRFields(string cdrString)
    { 
        // Removes the "Call ^" prefix, every caret and all line breaks, then splits on the current
        // delimiter. Example: "Call ^From_10^,^To^\r\n" becomes "From_10,To", giving "From_10" and
        // "To".
        var cdrFormat = cdrString
            .Replace("Call ^", string.Empty)
            .Replace("^", string.Empty)
            .Replace("\r\n", string.Empty)
            .Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Split(new[] { GetDelimiter() }, StringSplitOptions.RemoveEmptyEntries);

        return cdrFormat.Select(ParseCDRField).ToArray();
    }

    (string FieldName, int Length) ParseCDRField(string cdrField)
    {
        // A token with no underscore is a name with length 0. With exactly one underscore, the
        // text after it must be an integer or int.Parse throws. A name with more than one
        // underscore raises ArgumentException.
        var parts = cdrField.Split('_');
        if (parts.Length != 1 && parts.Length != 2)
        {
            throw new ArgumentException("Invalid CDR field format " + cdrField);
        }

        if (parts.Length == 1)
        {
            return (cdrField, 0);
        }

        int length = int.Parse(parts[1], CultureInfo.InvariantCulture);
        return (parts[0], length);
    }
}
