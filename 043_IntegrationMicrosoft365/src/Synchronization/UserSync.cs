/*
 * Brings phone system extensions in line with directory users in one pass. SynchronizeUsersAsync
 * matches each user to an extension, or has SynchronizeUserAsync create one, then strips link
 * properties from extensions no user matched. Each synced user's contact and event subscriptions
 * are taken out of the shared subscriptions object, so whatever is left at the end is deleted.
 * License level, default group and system-wide sync switches are read once in the constructor and
 * stay fixed for the instance.
 */
using ExtensionUtils;
using Graph.Access.Configuration;
using Integration.Microsoft365.Events;
using Integration.Microsoft365.Extensions;
using Integration.Microsoft365.Notifications;
using Integration.Microsoft365.Storing;
using Integration.Microsoft365.Synchronization;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using QuareZa;

namespace Integration.Microsoft365.Synchronization;

internal class UserSync : IUserSync
{
    private readonly IPhoneSystem phoneSystem;
    private readonly IMicrosoft365DirectoryReader _directoryReader;
    private readonly IMicrosoft365SubscriptionManager subscriptionManager;
    private readonly IMicrosoft365EventsStorage eventsStorage;
    private readonly ILogger<UserSync> logger;
    /// <summary>
    /// Folder for saved profile photos; the constructor creates it if it is missing, so photo
    /// downloads have a place to write.
    /// </summary>
    private readonly string _profileImagesPath;
    /// <summary>
    /// Group given to newly created extensions; when the lookup returns null, no extension is ever
    /// created.
    /// </summary>
    private readonly Group defaultGroup;
    private readonly bool isExchangeContactSyncConfigured;
    private readonly bool isExchangeCalendarSyncConfigured;
    private readonly bool _isProfessional;

    public UserSync(IPhoneSystem phoneSystem, IMicrosoft365DirectoryReader microsoft365DirectoryReader,
        IMicrosoft365SubscriptionManager subscriptionManager, ILicenseService licenseService, IMicrosoft365EventsStorage eventsStorage,
        ILogger<UserSync> logger)
    {
        _isProfessional = licenseService.IsProfessional;
        _profileImagesPath = GenericUtilsNet.PathUtils.GetUserImagesPath();
        if (!Directory.Exists(_profileImagesPath))
        {
            Directory.CreateDirectory(_profileImagesPath);
        }

        this.phoneSystem = phoneSystem;
        _directoryReader = microsoft365DirectoryReader;
        this.subscriptionManager = subscriptionManager;
        this.eventsStorage = eventsStorage;
        this.logger = logger;
        defaultGroup = phoneSystem.GetGroupByName("__DEFAULT__");
        isExchangeContactSyncConfigured = phoneSystem.IsExchangeContactSyncConfigured();
        isExchangeCalendarSyncConfigured = phoneSystem.IsExchangeCalendarSyncConfigured();
    }

    /// <summary>
    /// Returns true when the extension was created, changed, got a new photo or had personal
    /// contacts synced, and the caller counts these. A null extension means no match, so a new one
    /// is made.
    /// </summary>
    public async Task<bool> SynchronizeUserAsync(ADUsersSyncConfiguration config,
        ExtensionContext context, Subscriptions subscriptions,
        AzureDirectoryUser user, Extension? extension, CancellationToken token)
    {
        bool updated;
        if (extension is not null)
        {
            updated = Microsoft365SyncExtensions.UpdateExtension(context, extension, user, config.IsSyncOfficePhone);
        }
        else
        {
            // AccountEnabled is nullable and only an explicit false stops creation, so a user with
            // an unknown state still gets an extension.
            if (user.AccountEnabled is false || defaultGroup is null)
            {
                return false;
            }

            // A configured starting number goes to the creation helper; an empty one uses the
            // overload without it.
            extension = !string.IsNullOrEmpty(config.StartingExtensionNumber)
                ? ExtensionHelper.CreateExtension(phoneSystem, config.StartingExtensionNumber, defaultGroup)
                : ExtensionHelper.CreateExtension(phoneSystem, defaultGroup);
            ExtensionHelper.CreateVoicemailBox(phoneSystem, extension.Number);
            Microsoft365SyncExtensions.UpdateExtension(context, extension, user, config.IsSyncOfficePhone);
            updated = true;
        }


        if (config.IsSyncPhoto)
        {
            // The current image name is passed along; only on success is the returned name stored
            // and the extension marked for saving.
            var result = await _directoryReader.GetAndSaveUserPhotoAsync(user.Id, extension.ContactImage, _profileImagesPath);
            if (result.IsSuccessful)
            {
                extension.ContactImage = result.NewName;
                updated = true;
            }
        }

        if (updated)
        {
            extension.Save();
        }

        bool isLicensed = user.IsExchangeProvisioned;
        string upn = user.UserPrincipalName.ToLowerInvariant();
        // Check license
        if (isLicensed && !isExchangeContactSyncConfigured && _isProfessional && config.SyncPersonalContacts && extension.IsContactSyncEnabled())
        {
            var contacts = await _directoryReader.GetContactsAsync(user.Id, token);
            if (subscriptions.Supported)
            {
                // Taking the user's subscription out of the shared set keeps it from the bulk
                // delete at the end of SynchronizeUsersAsync.
                subscriptions.ContactSubscriptions.Remove(upn, out var mySubscription);
                await subscriptionManager.UpdateUserResourceSubscriptionAsync(upn, "contacts", mySubscription, token, false);
            }

            Microsoft365SyncPersonalContacts.SynchronizePersonalContacts(logger, extension, contacts);
            updated = true;
        }

        // Calendar needs the same checks plus subscription support; only the event subscription is
        // updated, and the return value is left as it was.
        if (isLicensed && extension.IsCalendarSyncEnabled() && !isExchangeCalendarSyncConfigured && _isProfessional && config.SyncEvents && subscriptions.Supported)
        {
            subscriptions.EventSubscriptions.Remove(upn, out var mySubscription);
            await subscriptionManager.UpdateUserResourceSubscriptionAsync(upn, "calendar/events", mySubscription, token, false);
        }

        return updated;
    }

    public async Task SynchronizeUsersAsync(IDictionary<string, AzureDirectoryUser> microsoftUsers, Subscriptions subscriptions,
        ADUsersSyncConfiguration config, IEnumerable<Extension> allExtensions, CancellationToken token)
    {
        if (!_isProfessional)
        {
            logger.LogWarning("License is not professional, personal contacts & calendar sync are disabled");
        }

        if (isExchangeCalendarSyncConfigured)
        {
            logger.LogWarning("Exchange calendar sync is enabled, calendar sync is disabled");
        }

        if (isExchangeContactSyncConfigured)
        {
            logger.LogWarning("Exchange contact sync is enabled, personal contact sync is disabled");
        }

        ExtensionContext context = new ExtensionContext(allExtensions);
        // IDs of matched extensions; every other extension has its links removed after the loop.
        HashSet<int> syncedIds = new HashSet<int>();
        int updatedCount = 0;
        // Cleared after the first NoMoreDnAvailableException, so the error is logged once and
        // later unmatched users are skipped while matched users are still updated.
        bool createNewExtension = true;

        foreach (var microsoftUser in microsoftUsers)
        {
            try
            {
                Extension? extension = microsoftUser.Value.GetMatchedExtension(allExtensions);
                if (extension is not null)
                {
                    // Recorded before syncing, so an extension whose update throws still keeps its
                    // links.
                    syncedIds.Add(extension.ID);
                }

                if (extension is null && !createNewExtension)
                {
                    continue;
                }

                if (await SynchronizeUserAsync(config, context, subscriptions, microsoftUser.Value, extension, token))
                {
                    updatedCount++;
                }
            }
            catch (NoMoreDnAvailableException)
            {
                if (createNewExtension)
                {
                    logger.LogError("Error synchronize {Key}: No more DN numbers available", microsoftUser.Key);
                    createNewExtension = false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error synchronize {Key}", microsoftUser.Key);
            }
        }

        foreach (Extension extension in allExtensions.Where(ext => !syncedIds.Contains(ext.ID)))
        {
            // The non-short-circuit | makes all three deletions run; the extension is saved if any
            // call returns true.
            if ((extension.DeleteProperty("AZURE_USER_ID") | extension.DeleteProperty("AZURE_AD_USER") | extension.DeleteProperty("TEAMS_NUMBER")))
            {
                extension.Save();
            }
        }

        var users = new Dictionary<string, AzureDirectoryUser>();
        // Only Exchange-provisioned users go to the events store, and only when event sync
        // applies; otherwise an empty set is passed.
        if (_isProfessional && config.SyncEvents && !isExchangeCalendarSyncConfigured)
        {
            users = microsoftUsers
                .Where(item => item.Value.IsExchangeProvisioned)
                .ToDictionary(x => x.Key, x => x.Value);
        }

        eventsStorage.ReplaceEvents(users, DateTimeOffset.UtcNow.AddHours(-1));

        // Subscriptions still here belong to users not synced in this pass, since synced users'
        // entries were removed above.
        await subscriptionManager.DeleteSubscriptionsAsync(subscriptions.EventSubscriptions.Values, token);
        await subscriptionManager.DeleteSubscriptionsAsync(subscriptions.ContactSubscriptions.Values, token);

        logger.LogInformation("PBX users synchronization info: {Count} extensions updated", updatedCount);
        phoneSystem.SetMicrosoft365ExtStatus(new Microsoft365ExceptionStatus());
    }
}
