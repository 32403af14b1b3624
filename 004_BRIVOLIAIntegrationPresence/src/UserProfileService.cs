/*
 * Pushes phone-side forwarding-profile changes to Teams presence. StartAsync subscribes to the
 * phone system's update and delete events. Each extension change is compared with the last profile
 * seen for that number, filtered by licence, configuration and per-user properties, and queued on
 * an ActionBlock, which sets Teams presence one request at a time. A silence entry written when
 * Teams itself changed the profile stops that change from being sent back, and StopAsync waits for
 * queued requests to finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuareZa;
using GTAC = Graph.Access.Configuration;
using Integration.Microsoft365.Extensions;
using Graph.Access;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.Presence.SetUserPreferredPresence;
using System.Threading.Tasks.Dataflow;
using System.Threading;

namespace _BRIVOLIA.Integration.Presence;

using Extension = SOLLAVEX.Configuration.Extension;

internal record Profile(
    string AzureId,
    string ProfileName
);

internal class UserProfileService : IHostedService
{
    /// <summary>
    /// Last profile name seen per extension number, which may be null; only a difference from this
    /// entry triggers further work.
    /// </summary>
    readonly Dictionary<string, string?> _extensionToProfile = new Dictionary<string, string?>();

    private readonly ActionBlock<Profile> setProfiles;

    IPhoneSystem phoneSystem;
    GTAC.IMicrosoft365ConfigurationRepository configurationRepository;
    IMemoryCache memoryCache;
    ILicenseService licenseService;

    public UserProfileService(
        IPhoneSystem phoneSystem,
        GTAC.IMicrosoft365ConfigurationRepository configurationRepository,
        GraphServiceClient graphServiceClient,
        IMemoryCache memoryCache,
        ILogger<UserProfileService> logger,
        ILicenseService licenseService)
    {
        this.phoneSystem = phoneSystem;
        this.configurationRepository = configurationRepository;
        this.memoryCache = memoryCache;
        this.licenseService = licenseService;

        this.setProfiles = new ActionBlock<Profile>(async profile =>
        {
            try
            {
                // Configuration is read for each item, so changes made after an item was queued
                // still apply.
                var config = this.configurationRepository.ReadConfig();

                var profileName = Microsoft365PresenceUtils.GetPresenceForTeams(config, profile.ProfileName);

                if (profileName is not null)
                {
                    var p = await graphServiceClient.Users[profile.AzureId].Presence.GetAsync();

                    // No change in Teams
                    if (p is not null && p.Availability == profileName)
                        return;

                    await graphServiceClient.Users[profile.AzureId].Presence
                        .SetUserPreferredPresence.PostAsync(new SetUserPreferredPresencePostRequestBody
                        {
                            Activity = profileName,
                            Availability = profileName
                        });
                }
            }
            catch (Exception ex)
            {
                // Errors are caught for each item, so one failed user does not fault the block and
                // stop later items.
                logger.LogError(ex, "Set profile failed for {AzureId}", profile.AzureId);
            }
        });
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        this.phoneSystem.Updated += this.PhoneSystem_Updated;
        // Deletions go through the same handler.
        this.phoneSystem.Deleted += this.PhoneSystem_Updated;

        return Task.CompletedTask;
    }

    private void PhoneSystem_Updated(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName == "DN" &&
            e.ConfObject is Extension extension)
        {
            var current = extension.CurrentProfile?.Name;

            // The first event for a number always counts as a change, so its profile is pushed
            // once even if it did not change.
            if (!_extensionToProfile.TryGetValue(extension.Number, out var lastProfile) ||
                current != lastProfile)
            {
                // Update last profile
                _extensionToProfile[extension.Number] = current;

                // The profile is recorded before these checks, so a change filtered out here is
                // not retried on a later event with the same profile.
                if (!licenseService.IsProfessional)
                    return;

                var config = this.configurationRepository.ReadConfig();

                if (string.IsNullOrEmpty(config.TenantId) ||
                    string.IsNullOrEmpty(config.Public.ApplicationId) ||
                    !config.Public.ADUsers.IsEnabled ||
                    !config.Public.ADUsers.SetTeamsPresence)
                    return;

                var upn = extension.GetPropertyValue("AZURE_UPN");

                if (!config.Public.ADUsers.IsUserPrincipalNameEnabled(upn))
                    return;

                if (!extension.IsCalendarSyncEnabled())
                    return;

                if (extension.GetPropertyValue("HAS_EXCHANGE_LICENSE") != "1")
                    return;

                var azureId = extension.GetPropertyValue("AZURE_USER_ID");

                if (string.IsNullOrEmpty(azureId))
                    return;

                // Presence silenced
                if (!this.memoryCache.TryGetValue(Microsoft365PresenceUtils.SilenceKey(extension), out var _) &&
                    current is not null)
                    this.setProfiles.Post(new Profile(azureId, current));
            }
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        this.phoneSystem.Updated -= this.PhoneSystem_Updated;
        this.phoneSystem.Deleted -= this.PhoneSystem_Updated;

        // Complete stops new items from being accepted, and awaiting Completion lets items already
        // queued finish.
        setProfiles.Complete();
        await setProfiles.Completion;
    }
}
