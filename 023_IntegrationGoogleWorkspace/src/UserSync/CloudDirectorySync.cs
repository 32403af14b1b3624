/*
 * Runs the directory-to-phone-system user sync as a scheduled Quartz job and does the per-user
 * work. GoogleUserSyncJob checks that the integration is configured, asks the provider for a
 * synchronizer and records an OK or error status on the phone system. GoogleUserSynchronizer
 * streams directory users and matches each one to an existing extension. It then creates or
 * updates that extension through the Sync* helpers, saves it only when something changed and
 * mirrors the user's personal contacts. After the stream ends, every extension that was not
 * matched has its link properties removed.
 */
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using GenericUtilsNet;
using ExtensionUtils;
using Integration.Google.Configuration;
using Integration.Google.Workspace.UserSync;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;
using Task = System.Threading.Tasks.Task;

namespace Integration.Google.Workspace.UserSync;

/// <summary>
/// Quartz will not run two instances of this job at the same time, so two syncs never edit
/// extensions concurrently.
/// </summary>
[DisallowConcurrentExecution]
public sealed class GoogleUserSyncJob(
    Func<IGoogleUserSynchronizer> userSynchronizerProvider,
    IGoogleConfigurationRepository configurationRepository,
    IPhoneSystem phoneSystem,
    ILogger<GoogleUserSyncJob> logger) : IJob
{
    public async Task Execute(IJobExecutionContext context)
    {
        var cfg = configurationRepository.Configuration;
        // An unconfigured integration returns silently and leaves the stored sync status as it
        // was.
        if (!GoogleWorkspaceUtils.IsConfigured(cfg)) return;
        try
        {
            // A synchronizer is requested from the provider on every run. Only when the whole sync
            // completes is the workspace status set to OK.
            await userSynchronizerProvider().SyncWorkspaceAsync(cfg.UserSyncConfiguration, context.CancellationToken);
            GoogleSyncUtils.SetGoogleWorkspaceSyncStatusToOk(phoneSystem);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Cancellation is swallowed above without touching the status. Any other failure is
            // logged and its message is stored as the workspace sync status.
            logger.LogError(e, "Error has been happen during the sync job");
            GoogleSyncUtils.SetGoogleWorkspaceSyncStatus(phoneSystem, new GoogleSyncStatus(e.Message));
        }
    }
}

public sealed class GoogleUserSynchronizer(
    IGoogleDirectoryService directoryService,
    IPeopleService peopleService,
    SyncUserPhoto userPhotoSyncService,
    IPhoneSystem phoneSystem,
    QuareZa.ILicenseService licenseService,
    ILogger<GoogleUserSynchronizer> logger) : IGoogleUserSynchronizer
{
    /// <summary>
    /// Read once when the synchronizer is built. If no group named __DEFAULT__ exists,
    /// SyncUserAsync cannot create extensions and returns false for unmatched users.
    /// </summary>
    private readonly Group? defaultGroup = phoneSystem.GetGroupByName("__DEFAULT__");
    /// <summary>
    /// The license level is captured once; personal contacts are mirrored only for professional
    /// licenses.
    /// </summary>
    private readonly bool isProfessional = licenseService.IsProfessional;

    /// <summary>
    /// Returns true when the extension was created or any field changed, which is also exactly when
    /// it gets saved. Users excluded by the configuration are left untouched and give false.
    /// </summary>
    public async Task<bool> SyncUserAsync(
        UserSyncConfiguration config,
        GoogleUser user,
        Extension? extension,
        CancellationToken cancellationToken)
    {
        if (!config.IsUserEnabledToSync(user.Id))
        {
            return false;
        }

        bool updated;
        if (extension is not null)
        {
            updated = GoogleSyncUtils.UpdateExtension(extension, user);
        }
        else
        {
            // With no matching extension, a new one is made only for an enabled account, and only
            // if the default group exists.
            if (!user.AccountEnabled || defaultGroup == null) return false;

            // A configured starting number is passed to the creator; otherwise the creator picks
            // the number itself. A new extension also gets a voicemail box and is always saved
            // below.
            extension = !string.IsNullOrEmpty(config.StartingExtensionNumber)
                ? ExtensionHelper.CreateExtension(phoneSystem, config.StartingExtensionNumber, defaultGroup)
                : ExtensionHelper.CreateExtension(phoneSystem, defaultGroup);
            ExtensionHelper.CreateVoicemailBox(phoneSystem, extension.Number);
            GoogleSyncUtils.UpdateExtension(extension, user);
            updated = true;
        }

        // The non-short-circuit |= makes every helper run even after an earlier one has already
        // reported a change.
        updated |= SyncEmail.Sync(extension, user);
        updated |= SyncNames.Sync(extension, user);
        updated |= SyncPhones.Sync(extension, user);

        //update department only if department synchronization enabled
        if (config.IsSyncDepartments)
        {
            updated |= SyncDepartment.Sync(extension, user, phoneSystem);
        }

        if (config.IsSyncPhoto)
        {
            var newPhoto = await userPhotoSyncService.SyncAsync(
                user.Id,
                extension.ContactImage,
                cancellationToken);

            // Only a Successed result replaces the image name; any other result keeps the current
            // ContactImage.
            if (newPhoto is SyncUserPhotoResult.Successed successed)
            {
                extension.ContactImage = successed.NewName;
                updated = true;
            }
        }

        if (updated)
        {
            extension.Save();
        }

        //update contacts
        if (isProfessional && config.IsSyncPersonalContacts && GoogleSyncUtils.IsGoogleContactSyncEnabled(extension))
        {
            // Contacts are mirrored after the save, whether or not the extension itself changed.
            // Their failures are caught inside SyncPersonalContactsAsync and never reach the
            // caller.
            await SyncPersonalContactsAsync(extension, user, cancellationToken);
        }

        return updated;
    }

    /// <summary>
    /// The method processes the full synchronization with the GoogleWorkspace
    /// </summary>
    public async Task SyncWorkspaceAsync(UserSyncConfiguration config, CancellationToken token)
    {
        // A disabled user sync reports OK and skips the unlink pass, so existing links stay in
        // place.
        if (!config.IsEnabled)
        {
            GoogleSyncUtils.SetGoogleWorkspaceUserSyncStatusToOk(phoneSystem);
            return;
        }

        // IDs of extensions matched to a directory user; every other extension is unlinked after
        // the loop.
        var syncedIds = new HashSet<int>();

        // All extensions are loaded once and disposed when the method exits. Matching and the
        // leftover pass both work on this same set.
        using var allExtensions = phoneSystem.GetExtensions().GetDisposer();

        var ableToCreateNewExtensions = true;

        await foreach (var user in directoryService.GetUsersAsync(token))
        {
            // Excluded users are skipped before matching, so their extensions never enter
            // syncedIds and are unlinked at the end.
            if (!config.IsUserEnabledToSync(user.Id))
            {
                continue;
            }

            try
            {
                var extension = ExtensionMatcher.Match(user, allExtensions);

                if (extension != null)
                {
                    // The ID is recorded before syncing, so an extension whose sync throws still
                    // counts as present and is not unlinked.
                    syncedIds.Add(extension.ID);
                }

                // After DN numbers run out, users without an extension are skipped for the rest of
                // the run, while matched users are still updated.
                if (extension == null && !ableToCreateNewExtensions)
                {
                    continue;
                }

                await SyncUserAsync(config, user, extension, token);
            }
            catch (NoMoreDnAvailableException)
            {
                logger.LogError("Error synchronize `{UserId}`: No more DN numbers available", user.Id);
                ableToCreateNewExtensions = false;
            }
            catch (Exception e)
            {
                // Any other per-user error is logged and the loop moves on to the next user.
                logger.LogError(e, "Error synchronize `{UserId}`", user.Id);
            }
        }

        // The leftover pass runs only after the whole user stream has been read.
        MarkLeftoverAsUnsyched(allExtensions.Where(x => !syncedIds.Contains(x.ID)));

        GoogleSyncUtils.SetGoogleWorkspaceUserSyncStatusToOk(phoneSystem);
    }

    private static void MarkLeftoverAsUnsyched(IEnumerable<Extension> leftover)
    {
        //unlink extensions that are no longer in google workspace
        foreach (var extension in leftover)
        {
            // The single | deletes both properties even when the first call returns true. The
            // extension is saved only if at least one of them existed.
            if (extension.DeleteProperty("GW_CLIENT_ID")
                | extension.DeleteProperty("GW_USER"))
            {
                extension.Save();
            }
        }
    }

    private async Task SyncPersonalContactsAsync(
        Extension extension,
        GoogleUser user,
        CancellationToken cancellationToken)
    {
        // An expired or revoked token (HTTP 401) is logged as a warning with its message only.
        // Cancellation is swallowed, and anything else is logged as a warning, so one user's
        // contacts cannot abort the workspace sync.
        try
        {
            await SyncPersonalContacts.SyncAsync(extension, peopleService.GetContactsAsync(user.Email, cancellationToken), logger);
        }
        catch (TokenResponseException e) when (e.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // An error occurred: Google.Apis.Auth.OAuth2.Responses.TokenResponseException: Error:"invalid_grant", Description:"Token has been expired or revoked.", Uri:""
            logger.LogWarning("{ErrorMessage}", e.Message);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Exception");
        }
    }
}
