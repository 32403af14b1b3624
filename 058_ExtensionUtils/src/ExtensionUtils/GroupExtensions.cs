/*
 * Works out a department's time zone and local time, then uses them to pick the call route and
 * online state, either from manual overrides or from the holiday, break and office-hour schedules.
 * GetLocalTime feeds both GetCurrentDestination and IsOffline, which walk the same decision in the
 * same order, so a change to one usually needs the same change in the other. The department stored
 * under DefaultGroupName shows a display name kept in a system parameter instead of its stored
 * name. The visibility, observer and primary-candidate checks read the favorites prefix and the
 * member's cumulative rights.
 */
using System;
using System.Runtime.InteropServices;
using ExtensionUtils.Models;
using GenericUtilsNet.Directories;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class GroupExtensions
{
    /// <summary>
    /// Stored name of the default department. GetDisplayName and SetDisplayName swap it for the
    /// system parameter named by DefaultCustomPropName, and SetDisplayName never changes this
    /// stored value.
    /// </summary>
    private const string DefaultGroupName = "__DEFAULT__";
    private const string DefaultCustomPropName = "DEFAULT_GROUP_NAME";

    /// <summary>
    /// Check whether the group is a group of favorites (self-group)
    /// </summary>
    public static bool IsFavorite(this Group g) => g.Number.StartsWith("FGRP", StringComparison.Ordinal);

    public static string GetTimezone(this Group gr) => gr.GetPropertyValue("TIMEZONE");

    public static bool IsObserver(this CommonRightsCache.RightsDescriptor member) => member.rolename == "observers";
    public static bool IsObserver(this GroupMember member) => member.CumulativeRights.IsObserver();

    /// <summary>
    /// A member qualifies when its rights are incomplete or not marked invalid, and it is neither
    /// in a hidden favorites group nor an observer. An incomplete set passes even when it is also
    /// flagged invalid.
    /// </summary>
    public static bool IsPrimaryCandidate(this GroupMember member)
    {
        var rights = member.CumulativeRights;
        return (rights.Incomplete || !rights.Invalid) && !member.IsHidden() && !rights.IsObserver();
    }

    public static void SetTimezone(this Group gr, string timeZone) => gr.SetProperty("TIMEZONE", timeZone);

    /// <summary>
    /// Returns this group's timezone.
    /// <para>If it's not set, returns local system time</para>.
    /// </summary>
    public static TimeZoneInfo GetTimeZoneInfo(this Group group)
    {
        return group.GetTimeZoneInfo(false) ?? TimeZoneInfo.Local;
    }

    /// <summary>
    /// Returns this group's timezone.
    /// </summary>
    /// <param name="group"></param>
    /// <param name="strict">
    ///  Returns local system time when false.
    /// </param>
    public static TimeZoneInfo GetTimeZoneInfo(this Group group, bool strict)
    {
        // A non-empty stored name is first looked up in Timezones. When an entry is found, its
        // Windows or Linux id is used, depending on the running OS. Otherwise the stored name is
        // passed through unchanged as a system id.
        var tzName = group?.GetTimezone();
        try
        {
            if (!string.IsNullOrEmpty(tzName))
            {
                var tz = Timezones.GetTimezone(tzName);
                if (tz != null)
                {
                    tzName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? tz.WindowsTimezone : tz.LinuxTimezone;
                }

                // FindSystemTimeZoneById throws for an unknown id, and the catch below logs it and
                // returns local time. So strict mode yields null only when no name is stored,
                // never for a bad one.
                return TimeZoneInfo.FindSystemTimeZoneById(tzName);
            }

            if (strict)
            {
                return null;
            }
        }
        catch (Exception ex)
        {
            LoggerNet.Log.Error(
                $"Invalid timezone '{tzName}' for group '{@group?.Name}' (using local time): {ex.Message}");
        }

        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// Returns the local time for the group
    /// </summary>
    public static DateTime GetLocalTime(this Group group)
    {
        var tz = group.GetTimeZoneInfo();
        if (tz != null)
        {
            var result = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
            LoggerNet.Log.Debug($"Local time for group '{group.Name}' is {result}");
            return result;
        }

        return DateTime.Now;
    }

    /// <summary>
    /// Returns the current destination struct depending on group state.
    /// </summary>
    public static DestinationStruct? GetCurrentDestination(this Group grp)
    {
        // The result stays null when a manual mode matches none of the branches below, and the log
        // then reports the route as undefined.
        DestinationStruct? currentDestination = null;
        var now = grp.GetLocalTime();
        // The group uses time-based mode when it is set to Auto or when its manual override has
        // passed. OverrideExpiresAt is treated as local time and compared with the group's own
        // clock, so an override ending at 18:00 stops at 18:00 in the group's zone.
        if (grp.CurrentGroupHours == GroupHoursMode.Auto
            || now > DateTime.SpecifyKind(grp.OverrideExpiresAt, DateTimeKind.Local))
            // override expired
        {
            // With OverridesHolidays set, only the group's own holiday list is used; otherwise
            // only the tenant's list is used.
            var holiday = grp.OverridesHolidays
                ? grp.GetOfficeHolidayFor(now)
                : grp.GetTenant().GetOfficeHolidayFor(now);

            // Precedence is holiday, then break, then opening hours, then closed, so a break
            // inside opening hours routes to the break operator. The tenant's schedules are passed
            // alongside the group's own to IsActiveTime.
            if (holiday != null)
            {
                currentDestination = grp.HolidayHoursOperator;
            }
            else if (grp.BreakTime.IsActiveTime(now, grp.GetTenant().BreakTime))
            {
                currentDestination = grp.BreakTimeOperator;
            }
            else if (grp.Hours.IsActiveTime(now, grp.GetTenant().Hours))
            {
                currentDestination = grp.OpenedHoursOperator;
            }
            else
            {
                currentDestination = grp.ClosedHoursOperator;
            }
        }
        else
        {
            // Custom is tested as a bit, not by equality, so any mode value carrying that bit
            // routes to the custom operator before the other manual modes are checked.
            if ((grp.CurrentGroupHours & GroupHoursMode.Custom) > 0)
            {
                currentDestination = grp.CustomOperator;
            }
            else if (grp.CurrentGroupHours == GroupHoursMode.Break)
            {
                currentDestination = grp.BreakTimeOperator;
            }
            else if (grp.CurrentGroupHours == GroupHoursMode.Closed)
            {
                currentDestination = grp.ClosedHoursOperator;
            }
            else if (grp.CurrentGroupHours == GroupHoursMode.Open)
            {
                currentDestination = grp.OpenedHoursOperator;
            }
            else if (grp.CurrentGroupHours == GroupHoursMode.Holiday)
            {
                currentDestination = grp.HolidayHoursOperator;
            }
        }

        // A route whose target type is Unknown is still returned to the caller; only this log line
        // treats it as undefined.
        if (currentDestination.HasValue && currentDestination.Value.To != DestinationType.Unknown)
        {
            var d = currentDestination.Value;
            LoggerNet.Log.Info($"Route is selected: type={d.To}, internal={d.Internal?.Number}");
        }
        else
        {
            LoggerNet.Log.Info("Route is undefined");
        }

        return currentDestination;
    }

    public static bool IsOffline(this Group grp)
    {
        var now = grp.GetLocalTime();

        // Mirrors GetCurrentDestination: in time-based mode the group is offline on a holiday,
        // during a break, or outside opening hours.
        if (grp.CurrentGroupHours == GroupHoursMode.Auto || now > DateTime.SpecifyKind(grp.OverrideExpiresAt, DateTimeKind.Local))
        {
            // Overrides expired. Time-based mode

            var holiday = grp.OverridesHolidays
                ? grp.GetOfficeHolidayFor(now)
                : grp.GetTenant().GetOfficeHolidayFor(now);

            if (holiday != null)
            {
                return true;
            }

            if (grp.BreakTime.IsActiveTime(now, grp.GetTenant().BreakTime)
                || !grp.Hours.IsActiveTime(now, grp.GetTenant().Hours))
            {
                return true;
            }
        }
        else
        {
            // In manual mode only Break and Closed count as offline; Custom, Open and Holiday all
            // end up returning false.
            if ((grp.CurrentGroupHours & GroupHoursMode.Custom) > 0)
            {
                return false;
            }

            if (grp.CurrentGroupHours == GroupHoursMode.Break)
            {
                return true;
            }

            if (grp.CurrentGroupHours == GroupHoursMode.Closed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks only the group's own holidays, whereas the routing methods fall back to the tenant's
    /// list when OverridesHolidays is false.
    /// </summary>
    public static bool IsHoliday(this Group group, DateTime now) => group.GetOfficeHolidayFor(now) != null;

    /// <summary>True when one of the tenant's own holidays covers <paramref name="now"/>.</summary>
    public static bool IsHoliday(this Tenant tenant, DateTime now) => tenant.GetOfficeHolidayFor(now) != null;

    public static string GetDefaultGroupName(this IPhoneSystem ps)
    {
        var result = ps.GetParameterValue(DefaultCustomPropName)!;
        // A missing or empty parameter falls back to the literal DEFAULT.
        return string.IsNullOrEmpty(result) ? "DEFAULT" : result;
    }

    public static void SetDefaultGroupName(this IPhoneSystem ps, string defaultGroupName)
    {
        ps.SetParameter(DefaultCustomPropName, defaultGroupName);
    }

    public static string GetDisplayName(this Group gr)
    {
        var name = gr.Name;
        if (name == DefaultGroupName)
        {
            name = PhoneSystem.Root.GetDefaultGroupName();
        }

        return name;
    }

    public static string GetDisplayName(this Group gr, IPhoneSystem ps)
    {
        var name = gr.Name;
        if (name == DefaultGroupName)
        {
            name = ps.GetDefaultGroupName();
        }

        return name;
    }

    public static void SetDisplayName(this Group gr, IPhoneSystem ps, string displayName)
    {
        // Only the default group may have a different name, which is obvious
        if (gr.Name == DefaultGroupName)
        {
            // The parameter is written only when the display name actually differs. The stored
            // name stays on the placeholder, so the group is still recognised as the default one.
            if (ps.GetDefaultGroupName() != displayName)
            {
                ps.SetDefaultGroupName(displayName);
                gr.Name = DefaultGroupName;
            }
        }
        else
        {
            gr.Name = displayName;
        }
    }

    public static bool IsHidden(this Group gr) => IsFavorite(gr);
    /// <summary>
    /// A member without a group is treated as visible.
    /// </summary>
    public static bool IsHidden(this GroupMember groupMember) => groupMember.Group?.IsHidden() ?? false;

    public static XStartupLicense GetLicense(this Group grp)
    {
        return XStartupLicense.Pro;
    }
}
