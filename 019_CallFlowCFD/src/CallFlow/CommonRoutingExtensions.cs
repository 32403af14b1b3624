/*
 * Chooses where a call to an extension or group goes, based on local time. Now converts the
 * current UTC instant into the time zone set on the primary group, or on the group itself.
 * GetTimeBasedRoutingInfo then tests IsHoliday, IsOutOfOffice and IsBreak at that same instant, in
 * that order, and falls back to the office-hours route. Each test resolves its rule through the
 * extension, its primary group and the tenant. For groups, an hours-mode override can force the
 * holiday, out-of-office or break outcome. Nothing is cached, so every call reads the current
 * configuration and clock.
 */
using GenericUtilsNet.Directories;
using SOLLAVEX.Configuration;

namespace CallFlow;

public static class CommonRoutingExtensions
{
    /// <summary>
    /// The first test that returns true wins, so a holiday beats out-of-office, which beats break
    /// time. When the chosen route's destination type is Context, the branch does not return.
    /// Instead, the destination is replaced at the end by a Context destination on dn itself, while
    /// that branch's reason and prompt are kept.
    /// </summary>
    public static TimeBasedRoutingInfo GetTimeBasedRoutingInfo(this DN dn)
    {
        TimeBasedRoutingInfo ret = new();

        // Fills the local time, UTC instant, time zone and hours mode in one call, so all the
        // tests below judge the same moment.
        ret.now = dn.Now(out ret.utc, out ret.timezone, out ret.mode);

        // IsHoliday sets ret.holiday even when it returns false.
        if (dn.IsHoliday(ret.now, out ret.holiday))
        {
            ret.reason = SOLLAVEX.PBXAPI.CallControlAPI.DivertReason.HolidayRoute;
            ret.destination = dn.HolidaysRoute;
            ret.prompt = dn.HolidaysRoutePrompt;
            ret.prompt_enabled = dn.HolidaysRoutePromptEnabled;
            if (ret.destination.To != DestinationType.Context) return ret;
        }
        else if (dn.IsOutOfOffice(ret.now))
        {
            ret.reason = SOLLAVEX.PBXAPI.CallControlAPI.DivertReason.OutOfOfficeRoute;
            ret.destination = dn.OutOfOfficeHoursRoute;
            ret.prompt = dn.OutOfOfficeHoursRoutePrompt;
            ret.prompt_enabled = dn.OutOfOfficeHoursRoutePromptEnabled;
            if (ret.destination.To != DestinationType.Context) return ret;
        }
        else if (dn.IsBreak(ret.now))
        {
            ret.destination = dn.BreakTimeRoute;
            ret.reason = SOLLAVEX.PBXAPI.CallControlAPI.DivertReason.BreakTimeRoute;
            ret.prompt = dn.BreakTimeRoutePrompt;
            ret.prompt_enabled = dn.BreakTimeRoutePromptEnabled;
            if (ret.destination.To != DestinationType.Context) return ret;
        }
        else
        {
            ret.destination = dn.OfficeHoursRoute;
            ret.reason = SOLLAVEX.PBXAPI.CallControlAPI.DivertReason.OfficeHoursRoute;
            ret.prompt = dn.OfficeHoursRoutePrompt;
            ret.prompt_enabled = dn.OfficeHoursRoutePromptEnabled;
            if (ret.destination.To != DestinationType.Context) return ret;
        }
        // Reached only when the selected route has type Context. For example, an out-of-office
        // route of type Context ends here with reason OutOfOfficeRoute but a Context destination
        // on dn.
        ret.destination = new DestinationStruct(DestinationType.Context, dn, "");
        return ret;
    }

    /// <summary>
    /// Returns whether dnTime counts as a holiday for dn and outputs the office holiday, if one was
    /// looked up. The holiday handling is resolved first. A ruleDefined value is then mapped from
    /// the calendar hours type, the holiday calendar is read, and finally group hours-mode
    /// overrides decide the result.
    /// </summary>
    public static bool IsHoliday(this DN dn, DateTime dnTime, out OfficeHoliday? theHoliday)
    {
        // Uses the primary group; a group with no primary group uses itself. A DN that is neither
        // a group nor in one gets null and relies on tenant settings.
        var group = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group ?? dn as Group;
        // Cleared first so that every path which skips the lookup reports no holiday. The tuple
        // switch below then takes the first handling that is not ruleDefined: from extension,
        // group and tenant for an extension in a group; from extension and tenant for one without
        // a group; and from group and tenant for any other DN. If all of them are ruleDefined,
        // FirstOrDefault yields the enum's default value. The extension's calendar hours type
        // wins, otherwise the group's, otherwise the tenant's.
        theHoliday = null;

        (HolidaysHandling holidaysActivity, RuleHoursType calendarHoursType) = (dn, group) switch
        {
            (Extension, not null) => (
                    holidaysActivity: new HolidaysHandling[] { dn.HolidaysActivity, group.HolidaysActivity, dn.GetTenant().HolidaysActivity }.FirstOrDefault(x => x != HolidaysHandling.ruleDefined),
                    calendarHoursType: dn.CalendarHoursType),
            (Extension, null) => (
                    holidaysActivity: new HolidaysHandling[] { dn.HolidaysActivity, dn.GetTenant().HolidaysActivity }.FirstOrDefault(x => x != HolidaysHandling.ruleDefined),
                    calendarHoursType: dn.CalendarHoursType),
            ({ }, not null) => (
                    holidaysActivity: new HolidaysHandling[] { group.HolidaysActivity, dn.GetTenant().HolidaysActivity }.FirstOrDefault(x => x != HolidaysHandling.ruleDefined),
                    calendarHoursType: group.CalendarHoursType),
            ({ }, null) => (
                    holidaysActivity: dn.GetTenant().HolidaysActivity,
                    calendarHoursType: dn.GetTenant().CalendarHoursType),
        };

        // Maps a handling that is still ruleDefined from the calendar hours type. afterHours4,
        // businessHours4 and g map to useHolidayRouteUseAfterhoursRoute, afterHours2 and
        // afterHours3 map to useHolidayRouteAlwaysRoute, and businessHours1 to 3 map to
        // ignoreHolidays. Any other hours type leaves ruleDefined unchanged.
        switch (calendarHoursType) //-V3002
        {
            case RuleHoursType.afterHours4:
            case RuleHoursType.businessHours4:
                if (holidaysActivity is HolidaysHandling.ruleDefined)
                    holidaysActivity = HolidaysHandling.useHolidayRouteUseAfterhoursRoute;

                break;
            case RuleHoursType.afterHours2:
            case RuleHoursType.afterHours3:
                if (holidaysActivity is HolidaysHandling.ruleDefined)
                    holidaysActivity = HolidaysHandling.useHolidayRouteAlwaysRoute;

                break;
            case RuleHoursType.businessHours1:
            case RuleHoursType.businessHours2:
            case RuleHoursType.businessHours3:
                if (holidaysActivity is HolidaysHandling.ruleDefined)
                    holidaysActivity = HolidaysHandling.ignoreHolidays;

                break;
            case RuleHoursType.g:
                if (holidaysActivity is HolidaysHandling.ruleDefined)
                    holidaysActivity = HolidaysHandling.useHolidayRouteUseAfterhoursRoute;

                break;
        }

        // Every value but ignoreHolidays reads the holiday calendar: the group's if there is one,
        // else the tenant's. ignoreHolidays leaves theHoliday null.
        switch (holidaysActivity)
        {
            case HolidaysHandling.ruleDefined:
            case HolidaysHandling.useHolidayRouteUseAfterhoursRoute:
            case HolidaysHandling.useHolidayRouteAlwaysRoute:
                if ((group is not null ? group.GetOfficeHolidayFor(dnTime) : dn.GetTenant().GetOfficeHolidayFor(dnTime)) is OfficeHoliday holiday)
                    theHoliday = holiday;

                break;
        }

        // For a group, or a non-extension DN with a group, an alwaysHoliday override makes it a
        // holiday even with no calendar entry, and a found holiday counts only while the override
        // is normal. An extension ignores overrides and is a holiday exactly when one was found.
        // Example: a group with a holiday found and override alwaysOffice returns false but still
        // outputs the holiday.
        return dn switch
        {
            Group dnGroup => dnGroup.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.alwaysHoliday ||
                             (theHoliday is not null && dnGroup.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.normal),
            Extension => theHoliday is not null,
            _ => group is null
                    ? theHoliday is not null
                    : group.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.alwaysHoliday ||
                      (theHoliday is not null && group.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.normal),
        };
    }

    /// <summary>
    /// True when now lies outside working hours. A group DN is judged by its own override and
    /// hours, ignoring any group it belongs to. An extension passes its own hours, then its group's
    /// (if any) and the tenant's, to IsActiveTime, without reading any override. Any other DN uses
    /// its primary group, or the tenant hours if it has none.
    /// </summary>
    public static bool IsOutOfOffice(this DN dn, DateTime now)
    {
        return (dn, dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group) switch
        {
            (Group group, _) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.alwaysOutOfOffice ||
                                  (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.normal
                                   && !group.Hours.IsActiveTime(now, dn.GetTenant().Hours)),
            (Extension extension, null) => !extension.Hours.IsActiveTime(now, dn.GetTenant().Hours),
            (Extension extension1, { } group) => !extension1.Hours.IsActiveTime(now, group.Hours, dn.GetTenant().Hours),
            (_, { } group) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.alwaysOutOfOffice ||
                              (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.normal &&
                               !group.Hours.IsActiveTime(now, dn.GetTenant().Hours)),
            _ => !dn.GetTenant().Hours.IsActiveTime(now),
        };
    }

    /// <summary>
    /// Mirrors IsOutOfOffice but checks alwaysOffice. For groups it is not the negation: under an
    /// alwaysHoliday or alwaysBreakTime override, both return false.
    /// </summary>
    public static bool IsOffice(this DN dn, DateTime now)
    {
        return (dn, dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group) switch
        {
            (Group group, _) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.alwaysOffice ||
                                                    (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.normal
                                                     && group.Hours.IsActiveTime(now, dn.GetTenant().Hours)),
            (Extension extension, null) => extension.Hours.IsActiveTime(now, dn.GetTenant().Hours),
            (Extension extension1, { } group) => extension1.Hours.IsActiveTime(now, group.Hours, dn.GetTenant().Hours),
            (_, { } group) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.alwaysOffice ||
                              (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.normal &&
                               group.Hours.IsActiveTime(now, dn.GetTenant().Hours)),
            _ => dn.GetTenant().Hours.IsActiveTime(now),
        };
    }

    /// <summary>
    /// Same dispatch as IsOutOfOffice, but using BreakTime schedules and the alwaysBreakTime
    /// override.
    /// </summary>
    public static bool IsBreak(this DN dn, DateTime now)
    {
        return (dn, dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group) switch
        {
            (Group group, _) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.alwaysBreakTime ||
                                                    (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.normal
                                                     && group.BreakTime.IsActiveTime(now, dn.GetTenant().BreakTime)),
            (Extension extension, null) => extension.BreakTime.IsActiveTime(now, dn.GetTenant().BreakTime),
            (Extension extension1, { } group) => extension1.BreakTime.IsActiveTime(now, group.BreakTime, dn.GetTenant().BreakTime),
            (_, { } group) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.alwaysBreakTime ||
                              (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.normal &&
                               group.BreakTime.IsActiveTime(now, dn.GetTenant().BreakTime)),
            _ => dn.GetTenant().BreakTime.IsActiveTime(now),
        };
    }

    /// <summary>
    /// Returns the current time in dn's effective time zone and outputs the UTC instant it came
    /// from, the zone, and the group's hours mode at that local time.
    /// </summary>
    public static DateTime Now(this DN dn, out DateTime utc, out TimeZoneInfo timezone, out GroupHoursMode timemode)
    {
        // Same group choice as IsHoliday, so the time zone and the holiday calendar come from the
        // same group.
        var group = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group ?? dn as Group;
        // The server's local zone stays in effect when there is no group, when the group has no
        // TIMEZONE value, or when Timezones does not resolve that value.
        timezone = TimeZoneInfo.Local;

        if (group is not null)
        {
            var timezoneid = group.GetPropertyValue("TIMEZONE");
            if (!string.IsNullOrEmpty(timezoneid))
            {
                try
                {
                    var tz = Timezones.GetTimezone(timezoneid);
                    if (tz is not null)
                    {
                        timezoneid = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                                        ? tz.WindowsTimezone
                                        : tz.LinuxTimezone;
                        timezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneid);
                    }
                }
                catch
                {
                    // Any failure during lookup or conversion, such as an id unknown to the OS,
                    // falls back to the local zone instead of failing the routing call.
                    timezone = TimeZoneInfo.Local;
                }
            }
        }
        // DateTime.UtcNow is read once and assigned to utc inside the call, so utc and the
        // returned local time denote the same instant.
        var dnTime = TimeZoneInfo.ConvertTime(utc = DateTime.UtcNow, timezone);
        // Without a group, the mode is always normal.
        timemode = group?.GetCurrentHoursModeOverride(dnTime) ?? GroupHoursMode.normal;
        
        return dnTime;
    }
}
