/*
 * Translates presence between the phone system's forwarding-profile names and Teams availability,
 * in both directions, through the bindings stored in the Microsoft 365 configuration. Outbound, a
 * profile name becomes a SynchronizedPbxProfile, is looked up in PBXToM365Bindings and is rendered
 * as a Teams string. Inbound, a notification's Availability and Activity become a
 * SynchronizedM365Profile, are looked up in M365ToPbxBindings and are rendered as a profile name.
 * Applying an inbound change writes a short-lived cache entry per extension, so the resulting
 * phone-side change is not pushed back to Teams.
 */
using GTAC = Graph.Access.Configuration;
using MTE = Integration.Microsoft365;
using System.Linq;
using SOLLAVEX.Configuration;
using QuareZa;
using MI = Integration.Microsoft365.Notifications.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;

namespace _BRIVOLIA.Integration.Presence;

using Extension = SOLLAVEX.Configuration.Extension;

public static class Microsoft365PresenceUtils
{
    public const string PresenceUpn = "presence@brivolia.com";

    /// <summary>
    /// Lifetime in seconds of the silence entry that SetPresenceFromTeams writes.
    /// </summary>
    public const int SilencePresenceSec = 5;

    /// <summary>
    /// All four conditions must hold, and any configured Exchange calendar sync turns presence sync
    /// off.
    /// </summary>
    public static bool IsPresenceSyncEnabled(
        GTAC.Microsoft365Configuration config,
        ILicenseService licenseService,
        IPhoneSystem phoneSystem) =>
        licenseService.IsProfessional &&
        !MTE.Microsoft365Utils.IsExchangeCalendarSyncConfigured(phoneSystem) &&
        config.Public.ADUsers.IsEnabled &&
        config.Public.ADUsers.SyncEvents;

    /// <summary>
    /// Null at any step gives null. For example, "Out of office" becomes OutOfOffice, and if that
    /// is bound to DoNotDisturb the result is "DoNotDisturb". A bound target such as InACall has no
    /// Teams string and also yields null.
    /// </summary>
    public static string? GetPresenceForTeams(
        GTAC.Microsoft365Configuration config,
        string profile) =>
        Microsoft365PresenceUtils.ConvertToTeamsPresence(
            Microsoft365PresenceUtils.FindCorrespondingTeamsProfile(
                config, Microsoft365PresenceUtils.ConvertToPbxProfile(profile)));

    /// <summary>
    /// The key is per extension number, so silencing one extension never affects another;
    /// UserProfileService checks the same key.
    /// </summary>
    public static string SilenceKey(Extension ext) =>
        "_SILENCE_PRESENCE_" + ext.Number;

    public static void SetPresenceFromTeams(
        GTAC.Microsoft365Configuration config,
        IMemoryCache memoryCache,
        Extension ext,
        MI.PresenceResourceData notif,
        ILogger logger)
    {
        logger.LogDebug("Presence notify {Availability}:{Activity}", notif.Availability, notif.Activity);

        var currentProfile = ext.CurrentProfile;

        // These are PBX-controlled profiles, we can never set them externally.
        switch (currentProfile?.Name)
        {
            case "Custom 1":
            case "Custom 2":
                logger.LogTrace("Ignored as we're on Custom1/Custom2");
                return;
        }

        // For example, Availability "Busy" with Activity "InACall" becomes InACall. If that is
        // bound to Busy, the profile name sought is "Away".
        var from = Microsoft365PresenceUtils.ConvertToTeamsProfile(notif);

        var to = Microsoft365PresenceUtils.FindCorrespondingPbxProfile(config, from);

        var result = Microsoft365PresenceUtils.ConvertToPbxPresence(to);

        if (result is null)
        {
            // Feature disabled for this presence profile. Exit.
            logger.LogTrace("Ignored as disabled in configuration");
            return;
        }

        // Check our profile still exists. If it doesn't then skip it.
        var res = ext.FwdProfiles.FirstOrDefault(prof => prof.Name == result);

        // A missing profile and one already current both end here, so no silence entry is written
        // and nothing is saved.
        if (res is null || currentProfile?.Name == res.Name)
        {
            logger.LogTrace("Ignored as already selected");
            return;
        }

        logger.LogDebug("Set profile to {Result}", result);

        // This is written before the save, so a phone-side update for this extension within
        // SilencePresenceSec seconds is not sent back to Teams.
        memoryCache.Set(
            Microsoft365PresenceUtils.SilenceKey(ext),
            true,
            DateTimeOffset.UtcNow.AddSeconds(Microsoft365PresenceUtils.SilencePresenceSec));

        ext.CurrentProfile = res;
        ext.Save();
    }

    private static GTAC.SynchronizedM365Profile? FindCorrespondingTeamsProfile(
        GTAC.Microsoft365Configuration config,
        GTAC.SynchronizedPbxProfile? from) =>
        config.Public.ADUsers.StatusSyncConfiguration.PBXToM365Bindings
            .FirstOrDefault(binding => binding.From == from)?.To;

    private static GTAC.SynchronizedPbxProfile? FindCorrespondingPbxProfile(
        GTAC.Microsoft365Configuration config,
        GTAC.SynchronizedM365Profile? from) =>
        config.Public.ADUsers.StatusSyncConfiguration.M365ToPbxBindings
            .FirstOrDefault(binding => binding.From == from)?.To;

    /// <summary>
    /// Only these three names take part, and "Away" maps to the Away PBX profile, which
    /// ConvertToPbxPresence maps back to "Away".
    /// </summary>
    private static GTAC.SynchronizedPbxProfile? ConvertToPbxProfile(string from) =>
        from switch
        {
            "Available" => GTAC.SynchronizedPbxProfile.Available,
            "Away" => GTAC.SynchronizedPbxProfile.Away,
            "Out of office" => GTAC.SynchronizedPbxProfile.OutOfOffice,
            _ => null
        };

    private static string? ConvertToTeamsPresence(
        GTAC.SynchronizedM365Profile? to) =>
        to switch
        {
            GTAC.SynchronizedM365Profile.Away => "Away",
            GTAC.SynchronizedM365Profile.Available => "Available",
            GTAC.SynchronizedM365Profile.DoNotDisturb => "DoNotDisturb",
            GTAC.SynchronizedM365Profile.BeRightBack => "BeRightBack",
            GTAC.SynchronizedM365Profile.Busy => "Busy",
            _ => null
        };

    /// <summary>
    /// Busy is the only availability refined by Activity; any other activity stays Busy, and an
    /// unknown availability gives null.
    /// </summary>
    private static GTAC.SynchronizedM365Profile? ConvertToTeamsProfile(
        MI.PresenceResourceData from) =>
        from.Availability switch
        {
            "Available" => GTAC.SynchronizedM365Profile.Available,
            "AvailableIdle" => GTAC.SynchronizedM365Profile.AvailableIdle,
            "Busy" => from.Activity switch
            {
                "InAConferenceCall" => GTAC.SynchronizedM365Profile.InMeeting,
                "InACall" => GTAC.SynchronizedM365Profile.InCall,
                _ => GTAC.SynchronizedM365Profile.Busy
            },
            "BusyIdle" => GTAC.SynchronizedM365Profile.BusyIdle,
            "DoNotDisturb" => GTAC.SynchronizedM365Profile.DoNotDisturb,
            "BeRightBack" => GTAC.SynchronizedM365Profile.BeRightBack,
            "Away" => GTAC.SynchronizedM365Profile.Away,
            _ => null
        };

    private static string? ConvertToPbxPresence(
        GTAC.SynchronizedPbxProfile? to) =>
        to switch
        {
            GTAC.SynchronizedPbxProfile.Available => "Available",
            GTAC.SynchronizedPbxProfile.Away => "Away",
            GTAC.SynchronizedPbxProfile.OutOfOffice => "Out of office",
            _ => null
        };
}
