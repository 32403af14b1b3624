/*
 * Reads two views of the stored integration settings, the sign-in client and the general
 * configuration with its sync and bot-protection parts, and maps them into one response model,
 * adding a setup link built from the caller's access token. The user listing checks that a
 * credential and a customer ID exist, then asks the directory for one page and returns it with the
 * token for the next page. Updates run in a fixed order: the sign-in client is saved and audited,
 * then the sync options are saved, then bot protection is switched, so a failure in the last step
 * leaves the first two saved.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Filesystem;
using ExtensionUtils;
using Google;
using Google.Apis.Admin.Directory.directory_v1;
using Integration.Google.Configuration;
using Integration.Google.Workspace;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Models.Microsoft365;
using XAPI.Services;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI;

[ElectronCorsPolicy]
[ApiExplorerSettings(IgnoreApi = true)]
[Authorize(Policy = "X.Admin")]
public sealed class GoogleSettingsController : ODataController
{
    /// <summary>
    /// Source of both the sign-in client settings and the general configuration; each action reads
    /// it on the call instead of keeping values in the controller.
    /// </summary>
    private readonly Integration.Google.IGoogleConfigurationRepository _repository;

    public GoogleSettingsController(Integration.Google.IGoogleConfigurationRepository _repository)
    {
        this._repository = _repository;
    }
        
    public async Task<IActionResult> Get([FromServices] IIntegrationProvisionService integrationProvision,
                                         [FromServices] IPhoneSystem phoneSystem, CancellationToken cancellationToken)
    {
        Integration.Google.GoogleOAuthConfiguration oauthConfiguration = _repository.OAuthConfiguration;
        Integration.Google.GoogleConfiguration configuration = _repository.Configuration;
        UserSyncConfiguration userSyncConfiguration = _repository.Configuration.UserSyncConfiguration;

        var result = new XGoogleSettings
        {
            ReCaptchaEnabled = configuration.RecaptchaConfiguration.IsEnabled,
            ProjectId = configuration.ProjectId,
            ClientId = oauthConfiguration.ClientId,
            ClientSecret = ConcealedPassword.Create(oauthConfiguration.ClientSecret, true),
            IsExtensionSignInEnabled = oauthConfiguration.IsExtensionSignInEnabled,
            UserSync = new XGoogleUserSync
            {
                IsSyncDepartments = userSyncConfiguration.IsSyncDepartments,
                IsSyncPersonalContacts = userSyncConfiguration.IsSyncPersonalContacts,
                IsEnabled = userSyncConfiguration.IsEnabled,
                IsSyncPhoto = userSyncConfiguration.IsSyncPhoto,
                StartingExtensionNumber = userSyncConfiguration.StartingExtensionNumber,
                UseCalendarEventsAsPresence = userSyncConfiguration.UseCalendarEventsAsPresence,
                SelectedUsers = userSyncConfiguration.SelectedUsers.ToArray(),
                SyncType = userSyncConfiguration.SyncType.ToXAPI()
            }
        };

        string? google = await integrationProvision.GetGoogleAccessToken(User, cancellationToken);
        // A non-blank GbJson path counts as a provided JSON file; that flag, the token (which may
        // be null) and the project ID are what the setup link is built from.
        string path = LocationSettings.Read(phoneSystem).GbJson;
        bool isJsonProvided = !string.IsNullOrWhiteSpace(path);
        result.ProvisionUrl = integrationProvision.GetGoogleProvisionURL(google, isJsonProvided, configuration.ProjectId);

        return Ok(result);
    }
        
    [HttpPost]
    public async Task<IActionResult> GetGoogleUsers([Required, FromODataBody] XUsersRequestOptions options,
                                                    [FromServices] Func<DirectoryService> serviceProvider,
                                                    [FromServices] Integration.Google.IGoogleCredentialsManager credentialsManager,
                                                    [FromServices] Integration.Google.IGoogleConfigurationRepository configurationRepository,
                                                    CancellationToken cancellationToken)
    {
        Integration.Google.GoogleConfiguration configuration = configurationRepository.Configuration;
        // Both a stored credential and a customer ID are required; if either is missing the
        // request ends with 400 before any directory service is obtained.
        if (!credentialsManager.HasCredential() ||
            string.IsNullOrEmpty(configuration.CustomerId))
        {
            return BadRequest("Google Integration is not configured");
        }

        try
        {
            // The service from the factory is disposed when the try block is left, whether the
            // page was read or an exception was thrown.
            using var service = serviceProvider();

            var request = service.Users.List();
            request.Customer = configuration.CustomerId;
            // A null token asks for the first page; passing back the NextPageToken from an earlier
            // response continues from there, and Count caps how many users one page holds.
            request.PageToken = options.NextPageToken;
            request.MaxResults = options.Count;
            // Partial response: only name, primary email, ID and the paging token come back, so
            // all other user fields on the result stay empty.
            request.Fields = "users(name,primaryEmail,id),nextPageToken";

            if (!string.IsNullOrEmpty(options.Search))
            {
                // The search text is wrapped in single quotes and every inner single quote is
                // escaped with a backslash; for example O'Neil becomes 'O\'Neil'.
                request.Query = "'" + options.Search.Replace("'", @"\'") + "'";
            }
                
            var response = await request.ExecuteAsync(cancellationToken);
            // A missing user list becomes an empty array, so Users in the page is never null.
            var users = response.UsersValue?.Select(user => new XExternalAccount
            {
                Email = user.PrimaryEmail,
                Id = user.Id,
                Name = user.Name.FullName,
            }).ToArray() ?? [];

            return Ok(new XExternalAccountsPage
            {
                Users = users,
                NextPageToken = response.NextPageToken
            });
        }
        catch (Exception ex)
        {
            // Any failure in building, sending or reading the request, Google API errors included,
            // becomes a problem response carrying the exception message.
            return Problem(detail: ex.Message);
        }
    }

    public async Task<IActionResult> Patch([FromBody, Required] Delta<XGoogleSettings> delta, [FromServices] IRequestAudit auditor,
                                           [FromServices] IRecaptchaService recaptchaService,
                                           [FromServices] Integration.Google.IGoogleConfigurationRepository configurationRepository)
    {
        // Properties absent from the request keep their defaults in this instance, which is why
        // each sign-in setting below falls back to the stored value when it is null.
        var changed = delta.GetInstance();
        if (!this.TryValidateModel(changed)) 
        {
            return this.BadRequest(this.ModelState);
        }

        Integration.Google.GoogleOAuthConfiguration current = _repository.OAuthConfiguration;

        var clientId = changed.ClientId ?? current.ClientId;
        // Omitting the secret keeps the stored one; sending a value replaces it.
        var clientSecret = changed.ClientSecret?.Value ?? current.ClientSecret;
        var isExtensionSignInEnabled = changed.IsExtensionSignInEnabled ?? current.IsExtensionSignInEnabled;
        
        var updated = new Integration.Google.GoogleOAuthConfiguration(clientId, clientSecret, isExtensionSignInEnabled);
        // Saved before the sync options and bot protection are handled, so a later failure does
        // not undo it.
        _repository.SaveConfiguration(updated);

        // Records both the previous and the new sign-in settings.
        auditor.AuditUpdate(CfgItemType.GoogleOAuthConfiguration, null, current, updated, null);

        var userSync = changed.UserSync;
        // Sync options change only when the request includes a UserSync object; within it,
        // IsEnabled, SelectedUsers and StartingExtensionNumber keep their stored values unless
        // given, while the other fields are always overwritten.
        if (userSync != null)
        {
            // Edits go to a deep copy, which is then saved as a whole.
            var updatedConfig = _repository.Configuration.DeepClone();
            updatedConfig.UserSyncConfiguration.IsSyncPhoto = userSync.IsSyncPhoto;
            updatedConfig.UserSyncConfiguration.IsSyncPersonalContacts = userSync.IsSyncPersonalContacts;
            updatedConfig.UserSyncConfiguration.IsSyncDepartments = userSync.IsSyncDepartments;
            if (userSync.SelectedUsers is not null)
            {
                updatedConfig.UserSyncConfiguration.SelectedUsers = [.. userSync.SelectedUsers];
            }
            updatedConfig.UserSyncConfiguration.SyncType = userSync.SyncType.ToPhoneSystem();
            if (userSync.IsEnabled.HasValue)
            {
                updatedConfig.UserSyncConfiguration.IsEnabled = userSync.IsEnabled.Value;
            }
            updatedConfig.UserSyncConfiguration.UseCalendarEventsAsPresence = userSync.UseCalendarEventsAsPresence;
            if (userSync.StartingExtensionNumber is not null)
            {
                updatedConfig.UserSyncConfiguration.StartingExtensionNumber = userSync.StartingExtensionNumber;
            }
            _repository.SaveConfiguration(updatedConfig);
        }

        bool oldReCaptchaExtensionSignInEnabled = configurationRepository.Configuration.RecaptchaConfiguration.IsEnabled;
        // Acts only when a value was sent and it differs from the stored one: stored false with
        // true sent enables, stored true with false sent disables, and an equal value does
        // nothing.
        if (changed.ReCaptchaEnabled is bool reCaptchaEnabled && reCaptchaEnabled != oldReCaptchaExtensionSignInEnabled)
        {
            if (reCaptchaEnabled)
            {
                try
                {
                    await recaptchaService.EnableRecaptchaAsync();
                }
                catch (Exception ex)
                {
                    // The failure message is reported under ReCaptchaEnabled with a 400 response;
                    // the sign-in and sync changes saved above stay in place.
                    var models = new ModelStack(ModelState);
                    models.AddModelError(nameof(XGoogleSettings.ReCaptchaEnabled), ex.Message);
                    return this.BadRequest(this.ModelState);
                }
            }
            else
            {
                recaptchaService.DisableRecaptcha();
            }
        }
        return NoContent();
    }
}
