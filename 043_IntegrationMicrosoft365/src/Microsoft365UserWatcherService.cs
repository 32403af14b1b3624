/*
 * Resynchronizes one extension from its Microsoft 365 user whenever an insert or update changes
 * its contact, calendar or Teams sync flags. StartAsync records a flag string for each extension
 * number. The event handler compares a fresh string with that record and posts the number to an
 * ActionBlock, which runs up to ten syncs at once. A per-number semaphore keeps any one number
 * from being synced twice at the same time. Each run resolves the extension and its AZURE_UPN
 * property, checks the UPN is enabled in configuration, reads the user through the directory
 * reader and passes everything to a new IUserSync. StopAsync detaches the handlers and waits for
 * queued numbers.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Integration.Microsoft365.Extensions;
using Integration.Microsoft365.Storing;
using Integration.Microsoft365.Synchronization;
using Graph.Access.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365
{
    /// <summary>
    /// Watches for new extensions created, finds user by given email, fetches information from directory,
    /// and applies to the new extension (e.g. creates and associates photos).
    /// </summary>
    public class Microsoft365UserWatcherService : IHostedService
    {
        private readonly IPhoneSystem phoneSystem;
        private readonly ActionBlock<string> extensionSync;
        /// <summary>
        /// Maps an extension number to its last seen flag string; it is rebuilt in StartAsync and
        /// changed by the event handlers.
        /// </summary>
        private Dictionary<string, string> extensionToConfig = new Dictionary<string, string>();

        /// <summary>
        /// One semaphore per extension number, created on first use and kept for the service's
        /// lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> extensionLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Creates new instance of <see cref="Microsoft365UserWatcherService"/>
        /// </summary>
        /// <param name="phoneSystem">Provides access to BRIVOLIA Phone System</param>
        /// <param name="userSyncFactory">Creates user synchronization instance</param>
        /// <param name="configurationRepository">Gets current sync configuration</param>
        /// <param name="logger">Provides logging</param>
        /// <param name="lifetime">Will prevent background operations from running</param>
        /// <param name="directoryReader">Allows reading directory entities</param>
        public Microsoft365UserWatcherService(
            IPhoneSystem phoneSystem,
            Func<IUserSync> userSyncFactory,
            IMicrosoft365ConfigurationRepository configurationRepository,
            ILogger<Microsoft365UserWatcherService> logger,
            IHostApplicationLifetime lifetime,
            IMicrosoft365DirectoryReader directoryReader)
        {
            // The application-stopping token cancels the semaphore wait, the Graph read and the
            // user sync when the host shuts down.
            var stoppingToken = lifetime.ApplicationStopping;
            this.phoneSystem = phoneSystem;

            // MaxDegreeOfParallelism of 10 lets different numbers sync in parallel, while the
            // semaphore serializes repeated posts for the same number.
            extensionSync = new ActionBlock<string>(
                async number =>
                {
                    try
                    {
                        var sem = GetLock(number);
                        // If the wait is cancelled, it throws before the inner try, so Release is
                        // not called for a semaphore that was never taken; the outer catch logs
                        // it.
                        await sem.WaitAsync(stoppingToken);
                        try
                        {
                            // The DN is disposed when the run ends; non-extension DNs and
                            // extensions without a UPN are skipped silently.
                            using var dn = phoneSystem.GetDNByNumber(number);
                            if (dn is not Extension extension)
                            {
                                return;
                            }
                            var upn = extension.GetPropertyValue("AZURE_UPN");
                            if (string.IsNullOrEmpty(upn))
                            {
                                return;
                            }

                            // The configuration is read fresh for every run, so settings changed
                            // since startup apply.
                            var config = configurationRepository.ReadConfig().Public.ADUsers;
                            if (!config.IsUserPrincipalNameEnabled(upn))
                            {
                                return;
                            }

                            var user = await directoryReader.GetUserAsync(upn, stoppingToken);
                            if (user == null)
                            {
                                return;
                            }

                            var userProperties = new AzureDirectoryUser(user);
                            var extensionContext = new ExtensionContext(Array.Empty<DN>());
                            var userSubscriptions = new Subscriptions(true);

                            // The factory supplies a new IUserSync instance for each run.
                            await userSyncFactory().SynchronizeUserAsync(config, extensionContext, userSubscriptions, userProperties, extension, stoppingToken);
                        }
                        finally
                        {
                            sem.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only a warning is logged; because the exception is caught here, the
                        // block keeps processing later numbers.
                        logger.LogWarning("Error syncing extension {Number}: {Message}", number, ex.Message);
                        return;
                    }
                },
                new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 10 });
        }

        private SemaphoreSlim GetLock(string number)
        {
            // Under a race GetOrAdd may build a spare semaphore, but only the stored one is
            // returned to every caller, so each number has a single lock.
            return extensionLocks.GetOrAdd(number, key => new SemaphoreSlim(initialCount: 1));
        }

        /// <inheritdoc/>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            phoneSystem.Inserted += PhoneSystem_Updated;
            phoneSystem.Updated  += PhoneSystem_Updated;
            phoneSystem.Deleted += PhoneSystem_Deleted;

            // The enumeration is disposed once the dictionary is built; ToDictionary throws if the
            // same number appears twice.
            using var enumerator = phoneSystem.GetExtensions().GetDisposer();

            extensionToConfig = enumerator.ToDictionary(x => x.Number, GetExtensionHash);
            return Task.CompletedTask;
        }

        private static string GetExtensionHash(Extension ext)
        {
            // Yields strings such as "TrueFalseTrue"; any change in one of the three flags changes
            // the string.
            return ext.IsContactSyncEnabled().ToString() + ext.IsCalendarSyncEnabled().ToString() + ext.IsTeamsSyncEnabled().ToString();
        }

        private void PhoneSystem_Deleted(object sender, NotificationEventArgs e)
        {
            if (e.EntityName == "DN" &&
                e.ConfObject is Extension extension)
            {
                // Forgetting the number means a later insert for it is treated as a new extension
                // and synced.
                extensionToConfig.Remove(extension.Number);
            }
        }

        private void PhoneSystem_Updated(object sender, NotificationEventArgs e)
        {
            // A number not in the dictionary, such as a newly inserted extension, has no stored
            // string, so it is treated as changed and posted.
            if (e.EntityName == "DN" &&
                e.ConfObject is Extension extension)
            {
                extensionToConfig.TryGetValue(extension.Number, out var currentHash);
                var newHash = GetExtensionHash(extension);
                // Post returns false once the block has completed; the stored string is then left
                // unchanged, so a later event for the same change can post again.
                if (currentHash != newHash && extensionSync.Post(extension.Number))
                {
                    extensionToConfig[extension.Number] = newHash;
                }
            }

        }

        /// <inheritdoc/>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            phoneSystem.Inserted -= PhoneSystem_Updated;
            phoneSystem.Updated -= PhoneSystem_Updated;
            phoneSystem.Deleted -= PhoneSystem_Deleted;

            // Complete stops new posts, and awaiting Completion lets the numbers already queued
            // finish their runs.
            extensionSync.Complete();
            await extensionSync.Completion;
        }
    }
}
