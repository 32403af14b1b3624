/*
 * Applies a Google Workspace provisioning request in order. It decodes and stores the service
 * account key, copies project, customer and sync options into a clone of the configuration, and
 * updates bucket storage. It then saves the configuration and switches the mail server type.
 * Changes are written to the audit log. A bad key returns 400 before anything changes; otherwise
 * the result is always 204.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Filesystem;
using ConfigurationManagementModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using ExtensionUtils;
using Integration.Google;
using Integration.Google.Workspace.Models;
using GenericUtilsNet;
using ManagementConsoleJS.Models;
using SOLLAVEX.Configuration;
using QuareZa;

namespace ManagementConsoleJS.Controllers;

[Authorize(AuthenticationSchemes = "Bearer", Roles = nameof(SubscriberRole.GoogleWorkspace))]
[EnableCors("ProvisionPolicy")]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("googleworkspace")]
public class GoogleWorkspaceProvisionController : Controller
{
    [HttpPost("provision")]
    public IActionResult Provision([FromBody, Required] GoogleWorkspaceProvisionData data,
        [FromServices] IGoogleCredentialsManager credentialManager,
        [FromServices] IGoogleConfigurationRepository configRepository,
        [FromServices] IPhoneSystem phoneSystem,
        [FromServices] ILicenseService licenseService,
        [FromServices] IRequestAudit auditor)
    {
        if (!TryExtractServiceAccountKey(data, out var serviceAccountKey))
        {
            return BadRequest(ModelState);
        }
        credentialManager.SetKey(serviceAccountKey);
        auditor.AuditAction(AuditActionType.Update, CfgItemType.ActiveDirectory, "service account key");

        var currentConfig = configRepository.Configuration;
        // Working on a deep clone keeps currentConfig unchanged, so the final audit entry can
        // compare the old and new configuration.
        var newConfig = currentConfig.DeepClone();

        newConfig.ProjectId = data.ProjectId;
        newConfig.CustomerId = data.CustomerId;
        newConfig.UserSyncConfiguration.IsSyncPersonalContacts = data.PersonalContactsSyncEnabled;
        newConfig.UserSyncConfiguration.UseCalendarEventsAsPresence = data.UseCalendarEventsAsPresence;

        // Storage settings receive the request's ServiceAccountKey text as sent, not the decoded
        // value given to SetKey.
        var newJson = data.ServiceAccountKey;
        var locationSettings = LocationSettings.Read(phoneSystem, false);

        // A bucket name switches storage to the bucket. With none, an existing bucket only gets
        // the new key if its path starts with "pbx-bucket-": "pbx-bucket-42" is updated, while
        // "my-files" keeps its key.
        if (!string.IsNullOrWhiteSpace(data.BucketName))
        {
            locationSettings.FileSystemType = FileSystemType.GoogleCloudBucket;
            locationSettings.GbJson = newJson;
            locationSettings.GbPath = data.BucketName;
            locationSettings.Write(phoneSystem);
        }
        else if (locationSettings.FileSystemType == FileSystemType.GoogleCloudBucket)
        {
            var gbPath = locationSettings.GbPath;
            if (!string.IsNullOrEmpty(gbPath) &&
                gbPath.StartsWith("pbx-bucket-", StringComparison.Ordinal))
            {
                locationSettings.GbJson = newJson;
                locationSettings.Write(phoneSystem);
            }
        }

        configRepository.SaveConfiguration(newConfig);
        auditor.AuditUpdate(CfgItemType.ActiveDirectory, null, currentConfig, newConfig);

        // Mail switches to Google Workspace only with AllowMail, an address and a professional
        // license. Without the address or the license, nothing changes.
        if (data.AllowMail && !string.IsNullOrWhiteSpace(data.NoReplyEmail))
        {
            if (licenseService.IsProfessional)
            {
                var oldMailType = phoneSystem.GetParameter(ParameterDefinitions.MailServerType);
                var oldNoReplyEmail = phoneSystem.GetMailUser();

                phoneSystem.SetParameter(ParameterDefinitions.MailServerType, "GoogleWorkspace");
                phoneSystem.SetMailUser(data.NoReplyEmail);

                if (oldMailType != "GoogleWorkspace")
                {
                    auditor.AuditUpdate(CfgItemType.ActiveDirectory, null, oldMailType, "GoogleWorkspace");
                }
                if (oldNoReplyEmail != data.NoReplyEmail)
                {
                    auditor.AuditUpdate(CfgItemType.ActiveDirectory, null, oldNoReplyEmail, data.NoReplyEmail);
                }
            }
        }
        else if (!data.AllowMail)
        {
            // Turning mail off resets the type only when it was Google Workspace, so any other
            // mail type is left as it is.
            var oldType = phoneSystem.GetParameter(ParameterDefinitions.MailServerType);
            if (oldType == "GoogleWorkspace")
            {
                phoneSystem.SetParameter(ParameterDefinitions.MailServerType, "BRIVOLIA");
                auditor.AuditUpdate(CfgItemType.ActiveDirectory, null, oldType, "BRIVOLIA");
            }
        }

        return NoContent();
    }

    /// <summary>
    /// Decodes the base64 key to UTF-8 text, for example "e30=" becomes "{}". Blank input adds
    /// "Required", and input that is not base64 makes FromBase64String throw, which adds "Invalid
    /// value".
    /// </summary>
    private bool TryExtractServiceAccountKey(GoogleWorkspaceProvisionData provisionData,
        [NotNullWhen(true)] out string serviceAccountKey)
    {
        if (string.IsNullOrWhiteSpace(provisionData.ServiceAccountKey))
        {
            ModelState.AddModelError(nameof(GoogleWorkspaceProvisionData.ServiceAccountKey), "Required");
            serviceAccountKey = null;
            return false;
        }
            
        try
        {
            var bytes = Convert.FromBase64String(provisionData.ServiceAccountKey);
            serviceAccountKey = System.Text.Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch
        {
            ModelState.AddModelError(nameof(GoogleWorkspaceProvisionData.ServiceAccountKey), "Invalid value");
        }

        serviceAccountKey = null;
        return false;
    }
}
