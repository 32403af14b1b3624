/*
 * Watches phone-system change notifications and queues a Google user sync for each new extension
 * and for each known extension whose contact-sync fingerprint changes. A map from extension number
 * to fingerprint decides which case applies; start fills it and the Updated and Deleted handlers
 * keep it current. Queued work runs on an ActionBlock with up to ten items in parallel, serialized
 * per extension number by a semaphore. Stop completes the block and waits for queued items to
 * finish.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using Integration.Google.Workspace.UserSync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace;

public sealed class GoogleWorkspaceUserWatcherService : IHostedService
{
    /// <summary>
    /// IsNew selects how the Google user is found: by email match for a new extension, by its
    /// stored GW_CLIENT_ID otherwise.
    /// </summary>
    private record ExtensionSyncParams(string ExtNumber, bool IsNew);

    private readonly IPhoneSystem phoneSystem;
    private readonly ActionBlock<ExtensionSyncParams> extensionSync;
    /// <summary>
    /// Extension number to fingerprint text; replaced on start and changed by the event handlers.
    /// </summary>
    private Dictionary<string, string> extensionToConfig = [];
    /// <summary>
    /// One single-slot semaphore per extension number, so syncs of the same extension run one at a
    /// time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> extensionLocks = [];

    public GoogleWorkspaceUserWatcherService(
        IPhoneSystem phoneSystem,
        Func<IGoogleUserSynchronizer> userSynchronizerProvider,
        IGoogleConfigurationRepository configurationRepository,
        ILogger<GoogleWorkspaceUserWatcherService> logger,
        IHostApplicationLifetime lifetime,
        IGoogleDirectoryService directoryService)
    {
        // Work is tied to application shutdown rather than to a StopAsync token, so waits and
        // directory calls cancel when the host stops.
        var cancellationToken = lifetime.ApplicationStopping;
        this.phoneSystem = phoneSystem;

        this.extensionSync = new ActionBlock<ExtensionSyncParams>(async args =>
        {
            var number = args.ExtNumber;
            var isNew = args.IsNew;

            try
            {
                var sem = this.GetLock(number);
                // Release sits in the inner finally, which is entered only after the wait
                // succeeds, so a cancelled wait never releases a semaphore it did not take.
                await sem.WaitAsync(cancellationToken);

                try
                {
                    var config = configurationRepository.Configuration.UserSyncConfiguration;
                    // The configuration is read per item, so queued items do nothing once user
                    // sync is disabled.
                    if (!config.IsEnabled) return;

                    using var dn = phoneSystem.GetDNByNumber(number);
                    // The number may be gone, or may belong to a DN that is not an extension;
                    // either way the item ends. The DN is disposed when the item finishes.
                    if (dn is not Extension ext) return;

                    GoogleUser? directoryUser = null;
                    string? identity = null;

                    if (isNew)
                    {
                        // The user found by email is kept and reused below instead of being
                        // fetched again by id.
                        directoryUser = await TryFindMatchAsync(phoneSystem, directoryService, ext, cancellationToken);
                        identity = directoryUser?.Id;
                    }
                    else
                    {
                        identity = ext.GetPropertyValue("GW_CLIENT_ID");
                    }

                    // Both paths meet here. Items with no identity, or with a user the
                    // configuration excludes, end without syncing. For an existing extension, the
                    // user is fetched by id only at this point.
                    if (string.IsNullOrWhiteSpace(identity)) return;
                    if (!config.IsUserEnabledToSync(identity)) return;
                    directoryUser ??= await directoryService.GetUserByUserIdAsync(identity, cancellationToken);
                    if (directoryUser is null) return;

                    // A new synchronizer is taken from the factory for each item.
                    await userSynchronizerProvider().SyncUserAsync(config, directoryUser, ext, cancellationToken);
                }
                finally { sem.Release(); }
            }
            catch (Exception ex) { logger.LogWarning("Error syncing extension {Number}: {Message}", number, ex.Message); }
        }, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 10 });
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        this.phoneSystem.Updated += this.OnUpdated;
        this.phoneSystem.Deleted += this.OnDeleted;

        // Seeding the map with every current extension makes later updates to them count as
        // changes rather than as new extensions.
        using var extensions = phoneSystem.GetExtensions().GetDisposer();
        this.extensionToConfig = extensions.ToDictionary(x => x.Number, GetExtensionFingerPrint);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        this.phoneSystem.Deleted -= this.OnDeleted;
        this.phoneSystem.Updated -= this.OnUpdated;

        // Complete makes Post refuse new items; awaiting Completion waits for items already
        // queued.
        this.extensionSync.Complete();
        extensionLocks.Clear();
        await this.extensionSync.Completion;
    }

    private SemaphoreSlim GetLock(string number) =>
        this.extensionLocks.GetOrAdd(number, _ => new SemaphoreSlim(1));

    /// <summary>
    /// The fingerprint is only the contact-sync flag as text ("True" or "False"), so toggling that
    /// flag is the only change that queues a resync of a known extension.
    /// </summary>
    private static string GetExtensionFingerPrint(Extension ext) =>
        GoogleSyncUtils.IsGoogleContactSyncEnabled(ext).ToString();

    private void OnUpdated(object p, NotificationEventArgs e)
    {
        if (e.EntityName != "DN") return;
        if (e.ConfObject is not Extension ext) return;

        // The map is updated only when Post accepts the item, so a refused post, e.g. after
        // Complete, keeps the old fingerprint.
        if (this.extensionToConfig.TryGetValue(ext.Number, out var fp))
        {
            var newFp = GetExtensionFingerPrint(ext);
            if (fp != newFp && this.extensionSync.Post(new(ext.Number, false)))
                this.extensionToConfig[ext.Number] = newFp;
        }
        else
        {
            // An unknown number is queued as new and then recorded, so its next updates go through
            // the fingerprint comparison.
            var newFp = GetExtensionFingerPrint(ext);
            if (this.extensionSync.Post(new(ext.Number, true)))
                this.extensionToConfig[ext.Number] = newFp;
        }
    }

    private void OnDeleted(object p, NotificationEventArgs e)
    {
        if (e.EntityName != "DN") return;
        if (e.ConfObject is not Extension ext) return;
        // Dropping the entry makes a later extension with the same number count as new.
        this.extensionToConfig.Remove(ext.Number);
    }

    /// <summary>
    /// Returns the directory user with the extension's email only when no extension already holds
    /// that user's id in GW_CLIENT_ID, so one Google user is not linked to two extensions. Each
    /// call scans every extension.
    /// </summary>
    private async Task<GoogleUser?> TryFindMatchAsync(
        IPhoneSystem phoneSystem,
        IGoogleDirectoryService directoryService,
        Extension ext,
        CancellationToken cancellationToken)
    {
        var directoryUser = await directoryService.GetUserByEmailAsync(ext.EmailAddress, cancellationToken);
        if (directoryUser is null) return null;

        using var extensions = phoneSystem.GetExtensions().GetDisposer();
        foreach (var e in extensions)
        {
            var id = e.GetPropertyValue("GW_CLIENT_ID");
            if (!string.IsNullOrWhiteSpace(id) && id == directoryUser.Id)
                return null;
        }

        return directoryUser;
    }
}
