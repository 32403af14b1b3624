/*
 * ASP.NET Core OData admin endpoints that read, partially update and test the system's email
 * server and notification settings. GetSavedSettings builds an XNotificationSettings view from
 * phone-system parameters and the stored notify-code list; Get returns it and Patch uses it as the
 * baseline for values a request omits. Patch validates the merged mail server type, normalises
 * dependent fields, stages every write in one configuration batch, commits it and audits the
 * change only if the commit reports no explanation. TestEmail sends a test message through
 * NotificationSettingsService and turns failures into a 200 result carrying an error key. ToXAPI
 * and ToPhoneSystem translate the mail server type between the enum and its stored string.
 */
using System.ComponentModel.DataAnnotations;
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using GenericUtilsNet;
using Graph.Access;
using Graph.Access.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using QuareZa;
using XAPI.Models;
using XAPI.Services;
using NotifyCode = ConfigurationManagementModel.NotifyCodes;
using CustomProperties = ConfigurationManagementModel.CustomProperties;
using PhoneSystemExtension = ConfigurationManagementModel.PhoneSystemExtension;
using MailSendException = _BRIVOLIA.Mail.Exceptions.SendEmailException;
using IConfigurationBatch = SOLLAVEX.Configuration.IOMTransaction;
using IConfigurationManagement = SOLLAVEX.Configuration.IPhoneSystem;

namespace XAPI;

/// <summary>
/// Provides operations to manage email server settings.
/// </summary>
/// <remarks>
/// Handles retrieval and update of system-wide email configuration, such as SMTP server,
/// credentials, and notification preferences.
/// </remarks>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public sealed class NotificationSettingsController : ODataController
{
    #region Construction

    /// <summary>
    /// Phone-system configuration used for every parameter read and write, and for creating the
    /// update batch.
    /// </summary>
    private readonly IConfigurationManagement _phoneSystem;
    /// <summary>
    /// License service; its IsProfessional flag is what CanChangeMailServerType checks.
    /// </summary>
    private readonly ILicenseService _license;

    public NotificationSettingsController(IConfigurationManagement _phoneSystem, ILicenseService _license)
    {
        this._phoneSystem = _phoneSystem;
        this._license = _license;
    }
    #endregion

    /// <summary>
    /// Role check used both to allow writing the error-notification address list and to report
    /// CanEditEmailAddresses to the client.
    /// </summary>
    private bool IsGlobalAdmin => HttpContext.User.IsInRole("GlobalAdmin");

    /// <summary>
    /// Retrieves the current email server settings.
    /// </summary>
    /// <returns>The current email server settings.</returns>
    /// <permission cref="GlobalAdmin"/>
    [HttpGet]
    [EnableQuery]
    public ActionResult<XNotificationSettings> Get() => GetSavedSettings();

    /// <summary>
    /// Partially updates email server settings with the specified settings.
    /// </summary>
    /// <param name="delta">Settings to be updated.</param>
    /// <response code="204">Email server settings updated successfully.</response>
    /// <response code="400">The email server settings are invalid or may not be changed.</response>
    /// <permission cref="GlobalAdmin"/>
    [HttpPost]
    public ActionResult Patch([FromBody, Required] Delta<XNotificationSettings> delta, [FromServices] IRequestAudit auditor)
    {
        // Properties absent from the request stay null on this instance, and the steps below treat
        // null as "leave unchanged".
        XNotificationSettings update = delta.GetInstance();

        if (!TryValidateModel(update))
        {
            return BadRequest(ModelState);
        }

        // Passwords are read unconcealed here, and this snapshot supplies the fallback for every
        // omitted value as well as the "before" state for the audit.
        XNotificationSettings saved = GetSavedSettings(false);

        // Effective type after the patch. For example, a request that omits the type while Custom
        // is saved yields Custom, so the checks below still apply.
        XMailServerType? value = update.MailServerType ?? saved.MailServerType;

        // A change is refused only when the saved type is Sollavex and the license is not
        // professional.
        if (value != saved.MailServerType && !CanChangeMailServerType(saved.MailServerType))
        {
            ModelState.AddModelError(nameof(XNotificationSettings.MailServerType), "WARNINGS.XAPI.FORBIDDEN_CHANGE");

            return BadRequest(ModelState);
        }

        // MS365 needs a mail user, taken from the request or, failing that, from the saved
        // settings.
        if (value == XMailServerType.MS365)
        {
            if (string.IsNullOrWhiteSpace(update.MailUser ?? saved.MailUser))
            {
                ModelState.AddModelError(nameof(XNotificationSettings.MailUser), "WARNINGS.XAPI.REQUIRED");

                return BadRequest(ModelState);
            }
        }

        // GoogleWorkspace has the same mail user requirement as MS365.
        if (value == XMailServerType.GoogleWorkspace)
        {
            if (string.IsNullOrWhiteSpace(update.MailUser ?? saved.MailUser))
            {
                ModelState.AddModelError(nameof(XNotificationSettings.MailUser), "WARNINGS.XAPI.REQUIRED");

                return BadRequest(ModelState);
            }
        }

        using IConfigurationBatch batch = _phoneSystem.CreateBatch("NotificationSettingsUpdate");

        // The Sollavex type keeps no mail user, so the stored user is overwritten with an empty
        // string by the write further below.
        if (value == XMailServerType.Sollavex)
        {
            update.MailUser = string.Empty;
        }

        // Only the Custom type keeps its own server, reply address and password. For any other
        // type, the empty server also turns SSL off and the empty values are written through the
        // steps below.
        if (value != XMailServerType.Custom)
        {
            update.MailServer = string.Empty;
            update.MailAddress = string.Empty;
            update.MailPassword = ConcealedPassword.Empty();
        }

        // The type parameter is written only when it actually changes.
        if (value.HasValue && value != saved.MailServerType)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.MailServerType, ToPhoneSystem(value.Value), batch);
        }

        if (update.MailServer != null)
        {
            // An empty server forces SSL off. This also makes the MailSrvTls write below store
            // false.
            if (string.IsNullOrEmpty(update.MailServer))
            {
                update.MailSslEnabled = false;
            }

            // The SSL flag comes from the request, else from the saved flag, where a null saved
            // flag counts as false.
            PhoneSystemExtension.SetMailServer(_phoneSystem, update.MailServer, update.MailSslEnabled ?? saved.MailSslEnabled == true, batch);
        }

        if (update.MailSslEnabled != null)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.MailSrvTls, update.MailSslEnabled.Value, batch);
        }

        if (update.MailAddress != null)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.ReplyAddr, update.MailAddress, batch);
        }

        if (update.MailUser != null)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.MailSvUser, update.MailUser, batch);
        }

        // The password is written only when a password object with a non-null Value is present.
        if (update.MailPassword?.Value is string password)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.MailSvPass, password, batch);
        }

        // The address list from a caller without the GlobalAdmin role is silently ignored rather
        // than rejected.
        if (update.EmailAddresses != null && IsGlobalAdmin)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.EmailErrorCodes, update.EmailAddresses, batch);
        }

        // Working copy of the stored notify codes, which the loop below edits in place.
        var notifyErrorCodes = CustomProperties.GetNotifyErrorCodes(_phoneSystem).ToList();

        new (NotifyCode code, bool? value)[]
        {
            (NotifyCode.EmergencyNumberDialing, update.NotifyEmergencyNumberDialed),
            (NotifyCode.TrunkStatusChanged, update.NotifyTrunkStatusChanged),
            (NotifyCode.TrunkFailover, update.NotifyTrunkFailover),
            (NotifyCode.TrunkError, update.NotifyTrunkError),
            (NotifyCode.LicenseLimit, update.NotifyLicenseLimit),
            (NotifyCode.IPBlocked, update.NotifyIPBlocked),
            (NotifyCode.RequestAntiHackingExceeded, update.NotifyRequestAntiHacked),
            (NotifyCode.NetworkError, update.NotifyNetworkError),
            (NotifyCode.STUNError, update.NotifySTUNError),
            (NotifyCode.StorageLimit, update.NotifyStorageLimit),
            (NotifyCode.CallDenied, update.NotifyCallDenied)
        }.ForEach(item =>
        {
            // Tri-state handling: false removes the code, true adds it once, and null leaves it as
            // stored. For example, with stored {TrunkError} and a request where NotifyIPBlocked is
            // true and NotifyTrunkError is false, the result is {IPBlocked}.
            if (item.value == false)
            {
                notifyErrorCodes.Remove(item.code);
            }
            else if (item.value == true)
            {
                if (!notifyErrorCodes.Contains(item.code))
                {
                    notifyErrorCodes.Add(item.code);
                }
            }
        });

        // The whole list is written back even when no flag changed.
        CustomProperties.SetNotifyErrorCodes(_phoneSystem, notifyErrorCodes, batch);

        // On a hosted system these two settings are not written, matching GetSavedSettings, which
        // reports them as false there.
        if (!_phoneSystem.IsHosted3CX())
        {
            if (update.NotifyUpdatesAvailable != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.NewUpdatesAvailableNotification, update.NotifyUpdatesAvailable.Value, batch);
            }

            if (update.NotifySuccessScheduledBackups != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.NotifySuccessScheduledBackup, update.NotifySuccessScheduledBackups.Value, batch);
            }
        }

        if (update.NotifyExtensionAdded != null)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.NotifyExtensionAdded, update.NotifyExtensionAdded.Value, batch);
        }

        if (update.NotifyServiceStopped != null)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.NotifyServicesDown, update.NotifyServiceStopped.Value, batch);
        }

        // The quota percentage parameter doubles as the on/off switch: GetSavedSettings reports
        // the notification as enabled whenever the parameter is non-empty, so disabling deletes
        // it.
        if (update.NotifyWhenVoicemailQuotaReached == false)
        {
            _phoneSystem.DeleteParameter(ParameterDefinitions.VoicemailSendEmailQuota, batch);
        }
        else if (update.NotifyWhenVoicemailQuotaReached == true || saved.NotifyWhenVoicemailQuotaReached == true && (update.VoicemailQuotaPercentage != null))
        {
            // The percentage falls back from the request to the saved value and then to the
            // parameter definition's default. For example, enabling with no percentage and none
            // saved stores the default.
            _phoneSystem.SetParameter(ParameterDefinitions.VoicemailSendEmailQuota, update.VoicemailQuotaPercentage ?? saved.VoicemailQuotaPercentage ?? (int)ParameterDefinitions.VoicemailSendEmailQuota.DefaultValue, batch);
        }

        // The recordings quota follows the same delete-or-set rule as the voicemail quota above.
        if (update.NotifyWhenRecordingsQuotaReached == false)
        {
            _phoneSystem.DeleteParameter(ParameterDefinitions.RecordingSendEmailQuota, batch);
        }
        else if (update.NotifyWhenRecordingsQuotaReached == true || saved.NotifyWhenRecordingsQuotaReached == true && (update.RecordingsQuotaPercentage != null))
        {
            _phoneSystem.SetParameter(ParameterDefinitions.RecordingSendEmailQuota, update.RecordingsQuotaPercentage ?? saved.RecordingsQuotaPercentage ?? (int)ParameterDefinitions.RecordingSendEmailQuota.DefaultValue, batch);
        }

        if (update.NotifySystemOwners != null)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.NotifySystemOwners, update.NotifySystemOwners.Value, batch);
        }

        // Nothing staged above is applied until this commit.
        using (var commit = batch.Commit())
        {
            // A non-empty explanation from the commit is returned as a problem response and skips
            // the audit.
            if (commit != null && !string.IsNullOrEmpty(commit.Explanation))
            {
                return Problem(commit.Explanation);
            }

            // The audit record receives the stored snapshot and the normalised request instance.
            auditor.AuditUpdate(CfgItemType.EmailServerSetting, null, saved, update);

            return NoContent();
        }
    }

    /// <summary>
    /// Sends a test email.
    /// </summary>
    /// <param name="settings">Email server settings to be tested.</param>
    /// <param name="service">External service that will perform the test.</param>
    /// <param name="cancellationToken">Notification that operations should be canceled.</param>
    /// <response code="200">Test result.</response>
    /// <permission cref="GlobalAdmin"/>
    [HttpPost]
    public async Task<IActionResult> TestEmail(
        [FromODataBody, Required] XNotificationSettings settings,
        [FromServices] NotificationSettingsService service,
        CancellationToken cancellationToken)
    {
        // A concealed password means the client is still holding the masked value, so the stored
        // password is substituted before testing.
        if (settings.MailPassword?.Concealed == true)
        {
            settings.MailPassword = ConcealedPassword.Create(_phoneSystem.GetParameter(ParameterDefinitions.MailSvPass), false);
        }

        try
        {
            await service.SendTestEmail(settings, cancellationToken);
        }
        catch (MailSendException ex)
        {
            // Each failure is reported as a 200 response with an error text. A mail send failure
            // also includes the port as a parameter.
            return Ok(new XTestResult { Error = ex.Message, Parameters = [ex.Port.ToString()] });
        }
        catch (Microsoft365ConfigurationException ex)
        {
            // MS365 configuration errors use a fixed error key and pass the exception message as
            // its parameter.
            return Ok(new XTestResult { Error = "SETTINGS.NETWORK.MAIL_SERVER.MS365_CONFIGURATION_ERROR", Parameters = [ex.Message] });
        }
        catch (Exception ex)
        {
            // Any other failure reports the innermost exception's message.
            return Ok(new XTestResult { Error = ex.GetBaseException()?.Message ?? ex.Message });
        }

        return Ok(new XTestResult { Success = true });
    }

    /// <summary>
    /// Passwords are concealed by default for Get; Patch passes false.
    /// </summary>
    private XNotificationSettings GetSavedSettings(bool concealPasswords = true)
    {
        var ncs = CustomProperties.GetNotifyErrorCodes(_phoneSystem);

        // Hosted systems report the update and backup notifications as false regardless of what is
        // stored.
        var isCloudsystem = _phoneSystem.IsHosted3CX();

        // An unrecognised stored type string makes ToXAPI throw, so this read fails instead of
        // returning settings.
        var mailServerType = ToXAPI(_phoneSystem.GetParameter(ParameterDefinitions.MailServerType));

        var mailSrvTls = _phoneSystem.GetParameter(ParameterDefinitions.MailSrvTls);

        return new XNotificationSettings
        {
            CanEditMailServerType = CanChangeMailServerType(mailServerType),
            MailServerType = mailServerType,

            MailSslEnabled = mailSrvTls,
            MailServer = PhoneSystemExtension.GetMailServer(_phoneSystem, mailSrvTls),
            MailAddress = _phoneSystem.GetParameter(ParameterDefinitions.ReplyAddr),
            MailUser = _phoneSystem.GetParameter(ParameterDefinitions.MailSvUser),
            MailPassword = ConcealedPassword.Create(_phoneSystem.GetParameter(ParameterDefinitions.MailSvPass), concealPasswords),

            CanEditEmailAddresses = IsGlobalAdmin,
            EmailAddresses = _phoneSystem.GetParameter(ParameterDefinitions.EmailErrorCodes),

            NotifyEmergencyNumberDialed = ncs.Contains(NotifyCode.EmergencyNumberDialing),
            NotifyTrunkStatusChanged = ncs.Contains(NotifyCode.TrunkStatusChanged),
            NotifyTrunkFailover = ncs.Contains(NotifyCode.TrunkFailover),
            NotifyTrunkError = ncs.Contains(NotifyCode.TrunkError),
            NotifyLicenseLimit = ncs.Contains(NotifyCode.LicenseLimit),
            NotifyIPBlocked = ncs.Contains(NotifyCode.IPBlocked),
            NotifyRequestAntiHacked = ncs.Contains(NotifyCode.RequestAntiHackingExceeded),
            NotifyNetworkError = ncs.Contains(NotifyCode.NetworkError),
            NotifySTUNError = ncs.Contains(NotifyCode.STUNError),
            NotifyStorageLimit = ncs.Contains(NotifyCode.StorageLimit),
            NotifyCallDenied = ncs.Contains(NotifyCode.CallDenied),
            NotifyUpdatesAvailable = !isCloudsystem && _phoneSystem.GetParameter(ParameterDefinitions.NewUpdatesAvailableNotification),
            NotifySuccessScheduledBackups = !isCloudsystem && _phoneSystem.GetParameter(ParameterDefinitions.NotifySuccessScheduledBackup),
            NotifyExtensionAdded = _phoneSystem.GetParameter(ParameterDefinitions.NotifyExtensionAdded),
            NotifyServiceStopped = _phoneSystem.GetParameter(ParameterDefinitions.NotifyServicesDown),

            NotifyWhenVoicemailQuotaReached = _phoneSystem.HasNonEmptyParameter(ParameterDefinitions.VoicemailSendEmailQuota),
            VoicemailQuotaPercentage = _phoneSystem.GetParameter(ParameterDefinitions.VoicemailSendEmailQuota),
            NotifyWhenRecordingsQuotaReached = _phoneSystem.HasNonEmptyParameter(ParameterDefinitions.RecordingSendEmailQuota),
            RecordingsQuotaPercentage = _phoneSystem.GetParameter(ParameterDefinitions.RecordingSendEmailQuota),

            NotifySystemOwners = _phoneSystem.GetParameter(ParameterDefinitions.NotifySystemOwners)
        };

    }


    /// <summary>
    /// Returns true if mail server type can be changed by administrator.
    /// </summary>
    bool CanChangeMailServerType(XMailServerType? mailServerType)
    {
        // Any type other than Sollavex, including null, can always be changed; Sollavex can be
        // changed only under a professional license.
        return mailServerType != XMailServerType.Sollavex || _license.IsProfessional;
    }

    #region Formatting heleers

    /// <summary>
    /// Maps the stored string to the enum. An empty string is read as Custom, and any unknown value
    /// throws NotSupportedException.
    /// </summary>
    private static XMailServerType ToXAPI(string mailServerType) => mailServerType switch
    {
        "BRIVOLIA" => XMailServerType.Sollavex,
        nameof(XMailServerType.MS365) => XMailServerType.MS365,
        nameof(XMailServerType.GoogleWorkspace) => XMailServerType.GoogleWorkspace,
        nameof(XMailServerType.Custom) or "" => XMailServerType.Custom,
        _ => throw new NotSupportedException($"Mail server type '{mailServerType}' is not recognized."),
    };

    /// <summary>
    /// Inverse mapping used when the type is written. Custom is stored by its name, never as the
    /// empty string that ToXAPI also accepts.
    /// </summary>
    private static string ToPhoneSystem(XMailServerType mailServerType) => mailServerType switch
    {
        XMailServerType.Sollavex => "BRIVOLIA",
        XMailServerType.MS365 => nameof(XMailServerType.MS365),
        XMailServerType.GoogleWorkspace => nameof(XMailServerType.GoogleWorkspace),
        XMailServerType.Custom => nameof(XMailServerType.Custom),
        _ => throw new NotSupportedException($"Mail server type '{mailServerType}' is not recognized."),
    };
    #endregion
}
