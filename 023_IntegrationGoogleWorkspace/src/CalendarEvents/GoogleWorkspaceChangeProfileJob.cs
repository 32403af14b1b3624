/*
 * A Quartz job that applies a forwarding profile override to the extension linked to a Google
 * user, expiring at a given time. The job data supplies the profile name, the expiry text and the
 * user id. A missing expiry or user id throws. The job does nothing if user sync is disabled, if
 * no extension matches, or if calendar sync is off for that extension. It also does nothing if the
 * current profile is "Custom 1" or "Custom 2", or if no profile has the requested name.
 */
using Integration.Google.Configuration;
using Quartz;
using SOLLAVEX.Configuration;
using static Integration.Google.Workspace.UserSync.GoogleSyncUtils;

namespace Integration.Google.Workspace.CalendarEvents;

/// <summary>
/// The Google Workspace profile change processing job class
/// </summary>
[DisallowConcurrentExecution]
internal sealed class GoogleWorkspaceChangeProfileJob : IJob
{
    private readonly IGoogleConfigurationRepository configurationRepository;
    private readonly IOMLookup<string, Extension> lookupById;

    /// <summary>
    /// The profile name
    /// </summary>
    public const string PROFILE_NAME = "profile";

    /// <summary>
    /// The profile will expire at the date and time
    /// </summary>
    public const string STATUS_EXPIRES_AT = "expiresAt";

    /// <summary>
    /// The user ID parameter
    /// </summary>
    public const string USER_ID = "UserId";

    /// <summary>
    /// Initializes the GoogleWorkspaceChangeProfileJob instance
    /// </summary>
    public GoogleWorkspaceChangeProfileJob(IGoogleConfigurationRepository configurationRepository, IPhoneSystem phoneSystem)
    {
        this.configurationRepository = configurationRepository;

        // Extensions are keyed by their GW_CLIENT_ID property value, so a Google user id maps to
        // its extensions. The lookup is built once for each job instance.
        lookupById = phoneSystem.CreateLookup(phoneSystem.GetAll<Extension>, x => x.GetPropertyValue("GW_CLIENT_ID"), nameof(DN));
    }

    /// <summary>
    /// Executes profile change processing
    /// </summary>
    public Task Execute(IJobExecutionContext context)
    {
        var configuration = configurationRepository.Configuration;
        var userSyncConfig = configuration.UserSyncConfiguration;
        if (!userSyncConfig.IsEnabled) { return Task.CompletedTask; }

        var args = GetArguments(context.MergedJobDataMap);
        ProcessProfileChange(args.ProfileName, args.ExpiresAt, args.UserId);

        return Task.CompletedTask;
    }

    private static JobArguments GetArguments(JobDataMap jobData)
    {
        // The name is not checked here. If it is missing, the profile match further down gets
        // null.
        var profileName = jobData.Get(PROFILE_NAME) as string;

        if (jobData.Get(STATUS_EXPIRES_AT) is not string expiresAt)
        {
            throw new ArgumentNullException(nameof(STATUS_EXPIRES_AT));
        }
        // Parsing depends on the current culture and throws on text it cannot read.
        var endAt = DateTimeOffset.Parse(expiresAt);

        if (jobData.Get(USER_ID) is not string userId)
        {
            throw new ArgumentNullException(nameof(USER_ID));
        }

        return new JobArguments(profileName, endAt, userId);
    }

    record JobArguments(string? ProfileName, DateTimeOffset ExpiresAt, string? UserId);

    private void ProcessProfileChange(string? forwardingProfileName, DateTimeOffset end, string userId)
    {
        using var extension = GetMatchedExtension(userId);
        if (extension is null || !extension.IsGoogleCalendarSyncEnabled())
        {
            return;
        }

        var currentProfile = extension.CurrentProfile?.Name;
        // Users on "Custom 1" or "Custom 2" keep that profile. The calendar never overrides them.
        if (currentProfile is "Custom 1" or "Custom 2")
        {
            return;
        }

        var profile = extension.FwdProfiles.FirstOrDefault(p => p.Name == forwardingProfileName);
        if (profile is null)
        {
            return;
        }

        extension.CurrentProfileOverride = profile;
        // The expiry is stored in UTC. For example, 10:00 at +02:00 becomes 08:00 UTC.
        extension.OverrideExpiresAt = end.UtcDateTime;
        extension.Save();

        return;
    }

    private Extension? GetMatchedExtension(string userId)
    {
        // The first match is cloned, so edits apply to the copy until Save. The using declaration
        // in ProcessProfileChange disposes the copy.
        return lookupById.Lookup(userId).FirstOrDefault()?.Clone() as Extension;
    }
}
