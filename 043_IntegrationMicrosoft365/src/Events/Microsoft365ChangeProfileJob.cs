/*
 * Quartz job that runs when a calendar event starts and switches the user's matched phone
 * extension to a forwarding profile until the event ends. It reads the event's free/busy status,
 * end time and user identifiers from the merged job data map, which holds the per-event values put
 * on each trigger by the events storage. A status of Busy or WorkingElsewhere selects the "Out of
 * office" profile, and Oof selects "Away". Any other status leaves the extension unchanged. The
 * whole job does nothing while the PRESENCE_SYNC_PROFILE parameter has a value.
 */
using Integration.Microsoft365.Extensions;
using Microsoft.Graph.Models;
using Quartz;
using SOLLAVEX.Configuration;
using Extension = SOLLAVEX.Configuration.Extension;
namespace Integration.Microsoft365.Events;


public class Microsoft365ChangeProfileJob : IJob
{
    private IExtensionIndexService _extensionIndexService;
    private IPhoneSystem _phoneSystem;

    public Microsoft365ChangeProfileJob(IExtensionIndexService extensionIndexService, IPhoneSystem phoneSystem)
    {
        _extensionIndexService = extensionIndexService;
        _phoneSystem = phoneSystem;
    }
    public const string PresenceAccount = "PRESENCE_SYNC_PROFILE";
    public const string UPN = "email";
    public const string SHOW_AS = "showAs";
    public const string END_TIME = "endTime";
    public const string SUBJECT = "subject";
    public const string Microsoft365EventId = "Office 365 Event Id";
    public const string UserId = nameof(UserId);
    public const string UserPrincipalName = nameof(UserPrincipalName);
    public const string UserMail = nameof(UserMail);

    private void ProcessProfileChange(string forwardingProfileName, DateTimeOffset end, string userId, string userPrincipalName, string userMail)
    {
        using Extension? extensionPresence = _extensionIndexService.GetMatchedExtension(userId, userPrincipalName, userMail);

        // No matching extension, or calendar sync turned off for it, means nothing is changed.
        if (extensionPresence == null || !extensionPresence.IsCalendarSyncEnabled())
        {
            return;
        }

        // An extension that is currently on "Custom 1" or "Custom 2" is left as it is.
        if (extensionPresence.CurrentProfile?.Name is "Custom 1" or "Custom 2")
        {
            return;
        }

        // The profile is looked up by its exact name among the extension's own profiles. If none
        // matches, nothing is saved.
        FwdProfile? outOfOfficeFwdProfile = extensionPresence.FwdProfiles.FirstOrDefault(p => p.Name == forwardingProfileName);

        if (outOfOfficeFwdProfile == null)
        {
            return;
        }

        // The override and its UTC expiry are set together before Save, so the extension returns
        // to its normal profile at the event's end.
        extensionPresence.CurrentProfileOverride = outOfOfficeFwdProfile;
        extensionPresence.OverrideExpiresAt = end.UtcDateTime;
        extensionPresence.Save();
    }

    public Task Execute(IJobExecutionContext context)
    {
        // Any non-empty value of this parameter turns the job into a no-op, even before the job
        // data is read.
        if (!string.IsNullOrEmpty(_phoneSystem.GetParameterValue(PresenceAccount)))
        {
            return Task.CompletedTask;
        }

        // Quartz merges job data with trigger data, and trigger values win, so these keys come
        // from the trigger built for each event.
        var data = context.MergedJobDataMap;
        string? showAs = data.Get(SHOW_AS) as string;
        // END_TIME is written with DateTimeOffset.ToString and parsed back here with the current
        // culture. If it is missing, ArgumentNullException is thrown with the name "END_TIME".
        var endTimeArg = data.Get(END_TIME) as string ?? throw new ArgumentNullException(nameof(END_TIME));
        DateTimeOffset end = DateTimeOffset.Parse(endTimeArg);
        string? userId = data.Get(UserId) as string;
        if (userId is null) throw new ArgumentNullException(UserId);
        string? userMail = data.Get(UserMail) as string;
        if (userMail is null) throw new ArgumentNullException(UserMail);
        string? userPrincipalName = data.Get(UserPrincipalName) as string;
        if (userPrincipalName is null) throw new ArgumentNullException(UserPrincipalName);
        // A null or unrecognised showAs makes TryParse fail, and then no profile changes. For
        // example, "Oof" gives FreeBusyStatus.Oof and switches to "Away", while "Free" or
        // "Tentative" fall through the switch.
        if (Enum.TryParse<FreeBusyStatus>(showAs, out var EventFreeBusyStatus))
        {
            switch (EventFreeBusyStatus)
            {
                case FreeBusyStatus.Busy:
                case FreeBusyStatus.WorkingElsewhere:
                    ProcessProfileChange("Out of office", end, userId, userPrincipalName, userMail);
                    break;
                case FreeBusyStatus.Oof:
                    ProcessProfileChange("Away", end, userId, userPrincipalName, userMail);
                    break;
            }
        }

        return Task.CompletedTask;
    }
}
