/*
 * Picks where a call goes from the DN's current local time, checking holiday, out-of-office and
 * break state in that order and treating anything else as office hours. Every check first finds
 * the DN's primary group, which is the first membership flagged IsPrimary. Depending on whether
 * the DN is a Group, an Extension or something else, that group, the DN itself or the tenant
 * supplies the rules. Now converts UTC into the primary group's configured zone or the machine's
 * local zone, and GetTimeDestinationOverride passes that one timestamp to every check.
 */
using GenericUtilsNet.Directories;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using static SOLLAVEX.PBXAPI.CallControlAPI;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
    using Extension = SOLLAVEX.Configuration.Extension;
    internal static class CommonRoutingExtensions
    {

        /// <summary>
        /// If current time is a holiday, break or out of office time for DN then return its defined routing for respective state. If no routing is defined then return empty one.
        /// If no local settings for timezone is defined then default primary group one is used
        /// </summary>
        /// <param name="dn">Object to get call routing for</param>
        /// <param name="logger"></param>
        /// <param name="reason">Override reason</param>
        /// <returns>Designated routing</returns>
        public static DestinationStruct GetTimeDestinationOverride(this DN dn, ILogger logger, out DivertReason reason)
        {
            // The time is read once and shared by every check, so all states are judged at the
            // same instant even near a boundary.
            var dnTime = dn.Now(logger);
            // The branches form an else-if chain, so only the first matching state is examined. A
            // holiday with no holiday route therefore returns None with reason Holiday; the
            // out-of-office or office routes are not tried. A route counts as set when its To is
            // anything but DestinationType.None.
            if (dn.IsHoliday(dnTime, out var holiday))
            {
                reason = DivertReason.Holiday;
                var hollidayRoute = dn.HolidaysRoute;
                if (hollidayRoute.To != DestinationType.None)
                {
                    logger.LogTrace("Destination for holiday '{Name}' is set to {Destination} for {Value}", holiday?.Name, hollidayRoute, dn);
                    return hollidayRoute;
                }
                else
                    logger.LogTrace("No holidays redirection is set for {Value}", dn);
                //continue to other checks
            }
            else if (dn.IsOutOfOffice(dnTime))
            {
                reason = DivertReason.OutOfOficeHours;
                var outOfOfficeDestination = dn.OutOfOfficeHoursRoute;
                if (outOfOfficeDestination.To != DestinationType.None)
                {
                    logger.LogTrace("Destination for out of office hours is set to {Destination} for {Value}", outOfOfficeDestination, dn);
                    return outOfOfficeDestination;
                }
                else
                    logger.LogTrace("No out of office time redirection is set for {Value}", dn);
                //continue to other checks
            }
            else if (dn.IsBreak(dnTime))
            {
                reason = DivertReason.BreakTime;
                var breakTimeDestination = dn.BreakTimeRoute;
                if (breakTimeDestination.To != DestinationType.None)
                {
                    logger.LogTrace("Destination for break time is set to {Destination} for {Value}", breakTimeDestination, dn);
                    return breakTimeDestination;
                }
                else
                    logger.LogTrace("No break time redirection is set for {Value}", dn);
                //continue to other checks
            }
            else
            {
                // Reached only when none of the three other states match; IsOffice is not
                // consulted, so office hours are assumed by elimination.
                reason = DivertReason.OfficeHours;
                var officeTimeDestination = dn.OfficeHoursRoute;
                if (officeTimeDestination.To != DestinationType.None)
                {
                    logger.LogTrace("Destination for office time is set to {Destination} for {Value}", officeTimeDestination, dn);
                    return officeTimeDestination;
                }
                else
                    logger.LogTrace("No office time redirection is set for {Value}", dn);
            }
            // Every path that gets here has already assigned reason. The result is a None
            // destination aimed back at the DN itself.
            logger.LogTrace("Proceed to {Value} with {Reason}", dn, reason);
            //No settings - so proceed to exit mode
            return new DestinationStruct(DestinationType.None, dn);
        }

        public static bool IsHoliday(this DN dn, DateTime dnTime, out SOLLAVEX.Configuration.OfficeHoliday? theHoliday)
        {
            // A DN with no primary membership gets a null group, which selects the tenant-level
            // arms below. The tuple switch takes the holiday policy from the first listed source
            // whose value is not IncludeActivityDefaults. For example, an Extension with a primary
            // group tries its own value, then the group's, then the tenant's. If every source is
            // IncludeActivityDefaults, FirstOrDefault returns the enum's default value. The hours
            // type is taken from the DN, the group or the tenant in the same way.
            var group = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group;
            (var hollidaysHadle, var hoursType) = (dn, group) switch
            {
                (Extension, not null) => (new[] { dn.HolidaysActivity, group.HolidaysActivity, dn.GetTenant().HolidaysActivity }.FirstOrDefault(x=>x != HolidaysHandling.IncludeActivityDefaults), dn.CalendarHoursType), //Dn => - as group is primary one we use its overrides first
                (Extension or Group, null) => (new[] { dn.HolidaysActivity, dn.GetTenant().HolidaysActivity }.FirstOrDefault(x => x != HolidaysHandling.IncludeActivityDefaults), dn.CalendarHoursType), //Extension or group without primary group - own settings first
                (_, not null)=> (new[] { group.HolidaysActivity, dn.GetTenant().HolidaysActivity }.FirstOrDefault(x => x != HolidaysHandling.IncludeActivityDefaults), group.CalendarHoursType), // Group within primary group or other member of primary group
                (_, _) => (new[] { dn.GetTenant().HolidaysActivity }.FirstOrDefault(x => x != HolidaysHandling.IncludeActivityDefaults), dn.GetTenant().CalendarHoursType), // Not a member of group
            };

   
            // A policy still at IncludeActivityDefaults is resolved from the hours type.
            // OutOfHours, Work and ExplicitOffice give Apply; False and True give Ignore;
            // OfficeHours, NotAWorkingHours and InBrake give ApplyIfNoHoursRuleDefined. Any other
            // hours type leaves the policy unchanged.
            switch(hoursType)
            {
                case RuleHoursType.OutOfHours:
                case RuleHoursType.Work:
                    if(hollidaysHadle == HolidaysHandling.IncludeActivityDefaults) 
                        hollidaysHadle = HolidaysHandling.Apply;
                    break;
                case RuleHoursType.False:
                case RuleHoursType.True:
                    if (hollidaysHadle == HolidaysHandling.IncludeActivityDefaults)
                        hollidaysHadle = HolidaysHandling.Ignore;
                    break;
                case RuleHoursType.OfficeHours:
                case RuleHoursType.NotAWorkingHours:
                case RuleHoursType.InBrake:
                    if(hollidaysHadle == HolidaysHandling.IncludeActivityDefaults)
                        hollidaysHadle = HolidaysHandling.ApplyIfNoHoursRuleDefined;
                    break;
                case RuleHoursType.ExplicitOffice:
                    if (hollidaysHadle == HolidaysHandling.IncludeActivityDefaults)
                        hollidaysHadle = HolidaysHandling.Apply;
                    break;
            }
            theHoliday = null;
            // Only IncludeActivityDefaults and Apply look up a holiday, from the primary group
            // when there is one and otherwise from the tenant; Ignore and
            // ApplyIfNoHoursRuleDefined leave theHoliday null.
            switch(hollidaysHadle)
            {
                case HolidaysHandling.IncludeActivityDefaults:
                case HolidaysHandling.Apply:
                    OfficeHoliday? holiday;
                    if(group != null) 
                        holiday = group.GetOfficeHolidayFor(dnTime);
                    else
                        holiday = dn.GetTenant().GetOfficeHolidayFor(dnTime);
                    if (holiday != null)
                        theHoliday = holiday;
                    break;
                case HolidaysHandling.Ignore:
                    break;
            }

            // The returned flag is separate from theHoliday. A Group is on holiday when its
            // current override is ForceHoliday, or when a holiday was found and the override is
            // PreferWork. Extensions and other DNs use the found holiday alone when they have no
            // primary group, and otherwise apply the Group rule to that group. For
            // example, a Group under PreferWork with no holiday found returns false.
            return dn switch
            {
                Group g => g.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.ForceHoliday || (theHoliday is not null && g.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.PreferWork),
                Extension => (group == null && theHoliday is not null) || (group is not null && (group.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.ForceHoliday || (theHoliday is not null && group.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.PreferWork))), //extension chose to respect group overrides - so we do not trust its own rules if group rule is different
                { } => (group == null && theHoliday is not null) || (group is not null && (group.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.ForceHoliday || (theHoliday is not null && group.GetCurrentHoursModeOverride(dnTime) == GroupHoursMode.PreferWork)))
            };
        }

        /// <summary>
        /// Returns true if the time passed is not in working time range of dn
        /// </summary>
        /// <param name="dn"></param>
        /// <param name="now"></param>
        /// <returns></returns>
        public static bool IsOutOfOffice(this DN dn, DateTime now)
        {
            // The first arm matches every Group, whatever its primary group, so a Group is judged
            // on its own override. It is out of office when forced to OutOfOfficeHours, or under
            // PreferWork when its Hours are not active. An Extension passes its own Hours, then
            // the primary group's if it has one, then the tenant's to IsActiveTime. Other DNs
            // follow the primary group's override, or without a group the tenant's hours alone.
            var group = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group;
            return (dn, group) switch
            {
                (Group g, _) => g.GetCurrentHoursModeOverride(now) == GroupHoursMode.OutOfOfficeHours || (g.GetCurrentHoursModeOverride(now) == GroupHoursMode.PreferWork && !g.Hours.IsActiveTime(now, dn.GetTenant().Hours)),
                (Extension e, null) => !e.Hours.IsActiveTime(now, dn.GetTenant().Hours), //Dn => - note "null" condition first as Extension is can be primary group member
                (Extension e, not null) => !e.Hours.IsActiveTime(now, group.Hours, dn.GetTenant().Hours), //Dn => - as group is primary one we use its overrides first
                (_, not null) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.OutOfOfficeHours || (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.PreferWork && !group.Hours.IsActiveTime(now, dn.GetTenant().Hours)), //Group/Group member - but not primary
                (_, _) => !dn.GetTenant().Hours.IsActiveTime(now) // Group member with no primary group, Not a group member, Dn within primary group that gave up given overrides
            };
        }

        /// <summary>
        /// Mirrors IsOutOfOffice with the conditions reversed: ForceWork takes the place of
        /// OutOfOfficeHours and active Hours count as office time.
        /// </summary>
        public static bool IsOffice(this DN dn, DateTime now)
        {
            var group = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group;
            return (dn, group) switch
            {
                (Group g, _) => g.GetCurrentHoursModeOverride(now) == GroupHoursMode.ForceWork || (g.GetCurrentHoursModeOverride(now) == GroupHoursMode.PreferWork && g.Hours.IsActiveTime(now, dn.GetTenant().Hours)),
                (Extension e, null) => e.Hours.IsActiveTime(now, dn.GetTenant().Hours), //Dn => - note "null" condition first as Extension is can be primary group member
                (Extension e, not null) => e.Hours.IsActiveTime(now, group.Hours, dn.GetTenant().Hours), //Dn => - as group is primary one we use its overrides first
                (_, not null) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.ForceWork || (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.PreferWork && group.Hours.IsActiveTime(now, dn.GetTenant().Hours)), //Group/Group member - but not primary
                (_, _) => dn.GetTenant().Hours.IsActiveTime(now) // Group member with no primary group, Not a group member, Dn within primary group that gave up given overrides
            };
        }

        /// <summary>
        /// Same structure as IsOutOfOffice but tests BreakTime schedules and the InBrake override;
        /// a Group whose override is neither InBrake nor PreferWork is never on break.
        /// </summary>
        public static bool IsBreak(this DN dn, DateTime now)
        {
            var group = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group;
            return (dn, group) switch
            {
                (Group g, _) => g.GetCurrentHoursModeOverride(now) == GroupHoursMode.InBrake || (g.GetCurrentHoursModeOverride(now) == GroupHoursMode.PreferWork && g.BreakTime.IsActiveTime(now, dn.GetTenant().BreakTime)),
                (Extension e, null) => e.BreakTime.IsActiveTime(now, dn.GetTenant().BreakTime), //Dn => - note "null" condition first as Extension is can be primary group member
                (Extension e, not null) => e.BreakTime.IsActiveTime(now, group.BreakTime, dn.GetTenant().BreakTime), //Dn => - as group is primary one we use its overrides first
                (_, not null) => group.GetCurrentHoursModeOverride(now) == GroupHoursMode.InBrake || (group.GetCurrentHoursModeOverride(now) == GroupHoursMode.PreferWork && group.BreakTime.IsActiveTime(now, dn.GetTenant().BreakTime)), //Group/Group member - but not primary
                (_, _) => dn.GetTenant().BreakTime.IsActiveTime(now) // Group member with no primary group, Not a group member, Dn within primary group that gave up given overrides
            };
        }

        /// <summary>
        /// Converts UTC to local time for QM object itself
        /// Use group array as primary, or as self
        /// Use system timezone if none is defined
        /// </summary>
        /// <param name="dn">Object to get time for</param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static DateTime Now(this DN dn, ILogger logger)
        {
            // Only the primary group's TIMEZONE property can change the zone; the DN's own
            // settings are not consulted.
            var group = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group;
            //If no timezone info specified - then use self zone
            var timezoneInfo = TimeZoneInfo.Local;
            if (group is not null)
            {
                // The value is passed to Timezones.GetTimezone, which yields separate Windows and
                // Linux zone ids; the one matching the running OS is then looked up with
                // FindSystemTimeZoneById.
                var timezoneId = group.GetPropertyValue("TIMEZONE");
                if (!string.IsNullOrEmpty(timezoneId))
                {
                    try
                    {
                        var tzMapper = Timezones.GetTimezone(timezoneId);
                        // When the mapper returns null, the local zone stays in place and nothing
                        // is logged.
                        if (tzMapper is not null)
                        {
                            timezoneId = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? tzMapper.WindowsTimezone : tzMapper.LinuxTimezone;
                            timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
                            logger.LogTrace("Use Group specific time zone info {Name}({Id})", timezoneInfo.DisplayName, timezoneInfo.Id);
                        }
                    }
                    catch
                    {
                        // Any exception in the lookup, such as an id the system does not know,
                        // falls back to the machine's local zone, so a bad TIMEZONE value does not
                        // stop routing.
                        timezoneInfo = TimeZoneInfo.Local;
                        logger.LogTrace("{Group} TimeZoneInfo is not specified. Use System Local timezone - {Name}({Id})", group, timezoneInfo.DisplayName, timezoneInfo.Id);
                    }
                }
                else
                    logger.LogTrace("Primary group {Group} does not redefine system local timezone for {Value}", group, dn);
            }
            else
                logger.LogTrace("No primary group defined. System local timezone is used for {Value}", dn);

            // Shifts the current UTC instant into the chosen zone; the holiday, hours and break
            // checks all compare against this wall-clock value.
            var result = TimeZoneInfo.ConvertTime(DateTime.UtcNow, timezoneInfo);
            logger.LogTrace("Current time for {Value} is {Time} ({Zone})", dn, result, timezoneInfo);
            return result;
        }

    }
}
