/*
 * Tracks which extensions are in an active call and mirrors that to Microsoft Graph presence: the
 * first active call on an extension sets it to Busy/InACall, and ending the last one clears the
 * presence session. Phone-system Inserted, Updated and Deleted events go through GetConnInfo,
 * which keeps only connections on an extension and hands back that extension's set of connection
 * IDs; Inserted and Updated count only connections that are handling a call. Busy and Available
 * read the configuration again on every call. They contact Graph only when TryGetUserIdentity
 * passes every configuration and per-extension check.
 */
using _BRIVOLIA.Integration.Presence;
using Graph.Access.Configuration;
using Integration.Microsoft365.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using System.Diagnostics.CodeAnalysis;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Integration.Presence;

using Extension = SOLLAVEX.Configuration.Extension;

class BusyInACallService(
    Microsoft.Extensions.Logging.ILogger<BusyInACallService> logger,
    IMicrosoft365ConfigurationRepository configurationRepository,
    IPhoneSystem phoneSystem,
    GraphServiceClient graphServiceClient,
    IMemoryCache memoryCache) : Microsoft.Extensions.Hosting.IHostedService
{

    readonly ILogger<BusyInACallService> logger = logger;
    readonly IMicrosoft365ConfigurationRepository configurationRepository = configurationRepository;
    readonly IPhoneSystem phoneSystem = phoneSystem;
    readonly GraphServiceClient graphServiceClient = graphServiceClient;
    readonly IMemoryCache memoryCache = memoryCache;

    /// <summary>
    /// Maps an extension ID to the IDs of its connections currently counted as handling a call. A
    /// set going from 0 to 1 entries triggers Busy, and from 1 to 0 triggers Available. Repeated
    /// notifications for the same connection are absorbed by the set. Entries are created on first
    /// sight and never removed, so an idle extension keeps an empty set.
    /// </summary>
    readonly Dictionary<int, HashSet<int>> CallCount = [];

    public Task StartAsync(CancellationToken cancellationToken)
    {
        phoneSystem.Updated += this.PhoneSystem_Updated;
        phoneSystem.Deleted += this.PhoneSystem_Deleted;
        // Inserted shares the update handler, so a connection that is created already handling a
        // call counts the same as one that changes into that state.
        phoneSystem.Inserted += this.PhoneSystem_Updated;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        phoneSystem.Updated -= this.PhoneSystem_Updated;
        phoneSystem.Deleted -= this.PhoneSystem_Deleted;
        phoneSystem.Inserted -= this.PhoneSystem_Updated;
        return Task.CompletedTask;
    }

    (int ConnID, int ExtensionId, HashSet<int>)? GetConnInfo(NotificationEventArgs e)
    {
        // Returns null for anything that is not an ActiveConnection on an Extension. The status is
        // not checked here, so a deletion is counted whatever status its object reports.
        if (e.ConfObject is not ActiveConnection { DN: Extension ext } ac)
            return default;

        int extId = ext.ID;
        // The set is created here even when the event is a deletion.
        if (!CallCount.TryGetValue(extId, out HashSet<int>? calls))
            CallCount[extId] = calls = [];

        return (ac.ID, extId, calls);
    }

    void PhoneSystem_Deleted(object sender, NotificationEventArgs e)
    {
        if (GetConnInfo(e) is { } info)
        {
            var (id, extensionId, calls) = info;
            // Remove returns false for a connection that was never counted, so only the removal
            // that empties the set clears presence. Example: extension 100 holds {7, 9}; deleting
            // 7 leaves {9} and nothing happens, then deleting 9 empties it and Available(100)
            // runs.
            if (calls.Remove(id) && calls.Count == 0)
                Available(extensionId);
        }
    }

    void PhoneSystem_Updated(object sender, NotificationEventArgs e)
    {
        // Only a connection handling a call is counted; it stays counted until it is deleted.
        if (e.ConfObject is ActiveConnection { Status: not ConnectionStatus.StatusHandlingCall })
            return;
        if (GetConnInfo(e) is { } info)
        {
            var (id, extensionId, calls) = info;
            // The count is taken before Add, and Add returns false for an ID already present.
            // Example: {} plus 7 gives preCount 0, so Busy runs; then adding 9 gives preCount 1,
            // so nothing happens.
            var preCount = calls.Count;
            if (calls.Add(id) && preCount == 0)
                Busy(extensionId);
        }
    }

    bool TryGetUserIdentity(Microsoft365Configuration config, int id, [NotNullWhen(true)] out string? identity)
    {
        identity = null;

        // Tenant-wide configuration gates are checked before the extension is loaded.
        if (string.IsNullOrEmpty(config.TenantId) ||                                                                        // no tenant id
            string.IsNullOrEmpty(config.Public.ApplicationId) ||                                                            // no application id
            !config.Public.ADUsers.IsEnabled || !config.Public.ADUsers.SetTeamsPresence ||                                  // no sync configured
            !config.Public.ADUsers.StatusSyncConfiguration.PBXToM365Busy)                                                   // no busy in a call status configured
            return false;

        using var extension = phoneSystem.GetByID<Extension>(id);
        if (extension is null)
            return false;

        var upn = extension.GetPropertyValue("AZURE_UPN");
        if (!config.Public.ADUsers.IsUserPrincipalNameEnabled(upn))                                     // no sync enabled for extension
            return false;

        if (!extension.IsCalendarSyncEnabled())                                                         // no calendar sync enabled for extension
            return false;

        if (extension.GetPropertyValue("HAS_EXCHANGE_LICENSE") != "1")                                  // no exchange license
            return false;

        identity = extension.GetPropertyValue("AZURE_USER_ID");
        if (string.IsNullOrEmpty(identity))
            return false;

        // The silence entry is written only when every check has passed, that is, only just before
        // a Graph presence call, and it expires after 5 seconds.
        memoryCache.Set(Microsoft365PresenceUtils.SilenceKey(extension), true, DateTimeOffset.UtcNow.AddSeconds(5));
        return true;
    }

    /// <summary>
    /// The event handler does not await this call. Every failure, from reading the configuration to
    /// the Graph request, is caught below and logged as a warning.
    /// </summary>
    async void Available(int id)
    {
        try
        {
            var config = configurationRepository.ReadConfig();
            if (TryGetUserIdentity(config, id, out var identity))
            {
                // Clears the session whose ID is the application ID, the same session ID that Busy
                // sets.
                await graphServiceClient.Users[identity].Presence.ClearPresence.PostAsync(new()
                {
                    SessionId = config.Public.ApplicationId
                });
            }
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Error set available");
        }
    }

    async void Busy(int id)
    {
        try
        {
            var config = configurationRepository.ReadConfig();
            if (TryGetUserIdentity(config, id, out var identity))
            {
                // Graph drops this presence on its own after 240 minutes if Available never clears
                // it.
                await graphServiceClient.Users[identity].Presence.SetPresence.PostAsync(new()
                {
                    ExpirationDuration = TimeSpan.FromMinutes(240),
                    SessionId = config.Public.ApplicationId,
                    Activity = "InACall",
                    Availability = "Busy",
                });
            }
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Error set busy");
        }
    }
}
