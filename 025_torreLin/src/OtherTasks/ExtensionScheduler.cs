/*
 * Keeps each non-hot-desking extension's forwarding profile and internal-only flag in line with
 * its office hours, break times and holidays, judged in the local time of the extension's primary
 * group. A SimpleScheduler gets three callbacks: AllExtensions lists extension numbers, NextTime
 * computes the next UTC moment at which an extension's state may flip, and Trigger applies that
 * state through SyncState. Configuration and clock events feed back into the scheduler by
 * removing, inserting or rescheduling extension numbers. Cached tenant hours and break times, plus
 * GroupCache, let the handlers skip changes that leave schedules untouched. StartAsync must run
 * before any events arrive, because it builds these caches and the profile name mapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using _torreLin.ObjectModelManager;

using ExtensionUtils;

using SOLLAVEX.Configuration;

using GenericUtilsNet;

using LoggerNet;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace _torreLin.OtherTasks
{
    // Cache of group-related parameters which should trigger a reschedule when they change.
    internal class GroupSchedule
    {
        /// <summary>
        /// Time zone, office hours and break times captured when the group was cached; these three
        /// values are all that Equals compares.
        /// </summary>
        public readonly TimeZoneInfo timeZone;
        public readonly Schedule officeHours;
        public readonly Schedule breakTimes;

        public GroupSchedule(Group group)
        {
            timeZone = GroupExtensions.GetTimeZoneInfo(group);
            officeHours = group.Hours;
            breakTimes = group.BreakTime;
        }

        /// <summary>
        /// Compares the snapshot with the group's current values field by field; true means an edit
        /// changed nothing that affects when members switch state, so Instance_GroupChanged skips
        /// rescheduling.
        /// </summary>
        public bool Equals(Group group)
        {
            return timeZone.Equals(GroupExtensions.GetTimeZoneInfo(group))
                && officeHours.Equals(group.Hours)
                && breakTimes.Equals(group.BreakTime);
        }
    }

    // Service for updating extensions when their local time moves between office, away, and holiday.
    internal class ExtensionScheduler : IHostedService
    {
        private readonly IPhoneSystem PhoneSystem;
        private readonly IObjectModelManager ObjectModel;
        private readonly LocalTimeWatcher TimeWatcher;
        private readonly ILogger<ExtensionScheduler> Logger;
        private readonly SimpleScheduler Scheduler;
        /// <summary>
        /// Tenant parameter PROFILE_AUTOSWITCH with default 0; when it is not Enabled, SyncState
        /// leaves extensions on Custom 1 or Custom 2 on their profile.
        /// </summary>
        private readonly IntParameter SwitchCustomProfiles;

        /// <summary>
        /// Keyed by the built-in profile name (Available, Away, Out of office) and holding the name
        /// SyncState should actually apply; filled by UpdateProfileSetting.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> ProfileMapping = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Tenant parameter names whose values can rename each built-in profile; the values here
        /// become the keys of ProfileMapping.
        /// </summary>
        private readonly Dictionary<string, string> Parameter2Profile = new Dictionary<string, string>() {
            { "PROFILE_AVAILABLE", "Available" },
            { "PROFILE_AWAY", "Away" },
            { "PROFILE_DND", "Out of office" },
        };

        /// <summary>
        /// Group ID to schedule snapshot for non-hidden groups, used to tell whether a group edit
        /// changed anything schedule-related.
        /// </summary>
        private readonly Dictionary<int, GroupSchedule> GroupCache = new Dictionary<int, GroupSchedule>();

        public ExtensionScheduler(IPhoneSystem phoneSystem, IObjectModelManager objectModelManager, LocalTimeWatcher localTimeWatcher, ILogger<ExtensionScheduler> logger)
        {
            PhoneSystem = phoneSystem;
            ObjectModel = objectModelManager;
            TimeWatcher = localTimeWatcher;
            Logger = logger;
            // The scheduler receives the callbacks that compute an entity's next trigger time,
            // list all entities and apply state.
            Scheduler = new SimpleScheduler(logger, NextTime, AllExtensions, Trigger);

            using (Tenant tenant = PhoneSystem.GetTenant())
            {
                // Baseline for TenantOfficeChanged, which compares later tenant values against
                // these to decide whether to reschedule.
                GlobalHours = tenant.Hours;
                GlobalBreak = tenant.BreakTime;
                SwitchCustomProfiles = new IntParameter("PROFILE_AUTOSWITCH", PhoneSystem, 0);
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The profile mapping is filled before the scheduler starts and before the startup
            // sync, so the first SyncState calls already use renamed profiles.
            foreach (var pair in Parameter2Profile)
                UpdateProfileSetting(pair.Key, pair.Value);

            Scheduler.Start();

            // Synchronise state at startup.
            using (var extensions = PhoneSystem.GetExtensions().GetDisposer(x => !x.IsHotdesking()))
                foreach (Extension ext in extensions)
                    SyncState(ext);

            // Groups are cached before GroupChanged is subscribed, so the first edit has a
            // snapshot to compare with.
            CacheGroups();

            // Handlers are attached last, after the caches they read and update exist.
            ObjectModel.TenantChanged += Instance_TenantChanged;
            ObjectModel.ExtensionChanged += Instance_ExtensionChanged;
            ObjectModel.GroupChanged += Instance_GroupChanged;
            ObjectModel.ParameterChanged += ParameterChanged;
            TimeWatcher.TimeChanged += LocalTimeChanged;

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Handlers are detached first, so no event calls into the scheduler after Stop.
            ObjectModel.TenantChanged -= Instance_TenantChanged;
            ObjectModel.ExtensionChanged -= Instance_ExtensionChanged;
            ObjectModel.GroupChanged -= Instance_GroupChanged;
            ObjectModel.ParameterChanged -= ParameterChanged;
            TimeWatcher.TimeChanged -= LocalTimeChanged;

            Scheduler.Stop();
            SwitchCustomProfiles.Dispose();

            return Task.CompletedTask;
        }

        private void CacheGroups()
        {
            // Hidden groups are left out here, just as Instance_GroupChanged ignores them.
            using (var groups = PhoneSystem.GetExtensionGroups().GetDisposer(x => !x.IsHidden()))
                foreach (Group group in groups)
                    GroupCache.Add(group.ID, new GroupSchedule(group));
        }

        private void LocalTimeChanged(object sender, TimeSpan e)
        {
            Logger.LogInformation("ExtensionScheduler got TimeChanged event");

            try
            {
                // A clock change invalidates every computed UTC trigger, so all extensions are
                // rescheduled; exceptions are logged instead of being thrown back to the event
                // source.
                Scheduler.RescheduleAll();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void Instance_TenantChanged(NotificationEventArgs args, UpdateOperation operation)
        {
            // A holiday can belong to a group or to the tenant, so it is routed on its own; any
            // other tenant change matters only if global hours or break times moved.
            if (args.EntityName == "HOLIDAY")
            {
                if (args.ConfObject is OfficeHoliday holiday)
                    HolidayChanged(holiday, operation);
                // A holiday notification whose object is not an OfficeHoliday is dropped without
                // rescheduling.
                return;
            }

            if (TenantOfficeChanged())
                RescheduleBoundToGlobal();
        }

        private void HolidayChanged(OfficeHoliday holiday, UpdateOperation operation)
        {
            // A holiday with an owner group reschedules that group's primary members; one without
            // an owner is a tenant holiday and reschedules every extension that uses tenant
            // holidays.
            Group group = holiday.GetOwner();

            if (group != null)
            {
                Log.Debug($"ExtensionScheduler Holiday '{holiday.Name}' of '{group.Name}' {operation}");
                GroupChanged(group);
                return;
            }

            Log.Debug($"ExtensionScheduler Global Holiday '{holiday.Name}' {operation}");
            RescheduleBoundToGlobal();
        }

        // Returns whether tenant office properties have changed and rescheduling is required.
        private bool TenantOfficeChanged()
        {
            using (Tenant tenant = PhoneSystem.GetTenant())
            {
                // Both properties are compared and refreshed even when the first differs, so the
                // cache never keeps a stale break schedule after an hours change.
                bool changed = false;

                if (!GlobalHours.Equals(tenant.Hours))
                {
                    GlobalHours = tenant.Hours;
                    changed = true;
                }

                if (!GlobalBreak.Equals(tenant.BreakTime))
                {
                    GlobalBreak = tenant.BreakTime;
                    changed = true;
                }

                return changed;
            }
        }

        private void Instance_ExtensionChanged(NotificationEventArgs args, UpdateOperation operation)
        {
            if (args.EntityName != "DN")
                return;

            // Groups and hot-desking DNs are excluded because they are never scheduled.
            DN dn = (DN)args.ConfObject;

            if (dn.IsHotdesking() || dn is Group)
                return;

            try
            {
                Log.Debug($"ExtensionScheduler Extension '{dn.Number}' {operation}");

                // A deleted extension is dropped from the scheduler; any create or edit recomputes
                // its next trigger.
                if (operation == UpdateOperation.Delete)
                {
                    Scheduler.RemoveEntity(dn.Number);
                }
                else
                {
                    Scheduler.UpdateOrInsert(dn.Number);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Log.Error("Additional info: operation={0}, object={1}, id={2}", operation, args.ConfObject, args.ConfObject.GetHashCode());
            }
        }

        private void Instance_GroupChanged(Group group, UpdateOperation operation)
        {
            // Hidden groups affect no extensions.
            if (group.IsHidden())
                return;

            // Create and Delete always count as a schedule change; only an Edit can be filtered
            // out by the cache.
            bool changed = true;

            if (operation == UpdateOperation.Create)
            {
                GroupCache.Add(group.ID, new GroupSchedule(group));
            }
            else if (operation == UpdateOperation.Edit)
            {
                // An edited group with no cache entry, or whose time zone, hours or break differ,
                // gets a new snapshot and is rescheduled; otherwise its members are left alone.
                if (GroupCache.TryGetValue(group.ID, out GroupSchedule cached) && cached.Equals(group))
                {
                    changed = false;
                }
                else
                {
                    GroupCache[group.ID] = new GroupSchedule(group);
                }
            }
            else if (operation == UpdateOperation.Delete)
            {
                GroupCache.Remove(group.ID);
            }

            Log.Debug($"ExtensionScheduler Group '{group.Name}' {operation}: schedule changed={changed}");

            if (changed)
                GroupChanged(group);
        }

        private void GroupChanged(Group group)
        {
            foreach (GroupMember member in group.GroupMembers)
            {
                // Only members whose primary group is this group are rescheduled, because NextTime
                // and SyncState take hours, break and time zone from the primary group alone.
                if (member.DN is Extension ext && group.Equals(ext.GetPrimaryGroup()))
                {
                    Scheduler.UpdateOrInsert(ext.Number);
                }
            }
        }

        private void RescheduleBoundToGlobal()
        {
            using (var exts = PhoneSystem.GetExtensions().GetDisposer(x => !x.IsHotdesking()))
                foreach (Extension ext in exts)
                {
                    // Selection follows IsLegacyGroup: an extension whose primary group is null or
                    // does not override holidays is rescheduled.
                    if (IsLegacyGroup(ext.GetPrimaryGroup()))
                    {
                        Scheduler.UpdateOrInsert(ext.Number);
                    }
                }
        }

        private List<string> AllExtensions()
        {
            // ToList runs inside the using block, so the numbers are copied before the extension
            // objects are disposed.
            using (var exts = PhoneSystem.GetExtensions().GetDisposer(x => !x.IsHotdesking()))
                return exts.Select(x => x.Number).ToList();
        }

        private DateTime? NextTime(string entity, DateTime utcNow)
        {
            // The DN is looked up by number on each call, so the result reflects current
            // configuration; a number that is not an extension gets null, meaning no trigger.
            using (DN dn = PhoneSystem.GetDNByNumber(entity))
            {
                if (dn is not Extension ext)
                    return null;

                // Either parameter can disable the functions but leave other working.
                GetSettings(ext, out bool autoSwitch, out bool autoInternal);

                if (!autoSwitch && !autoInternal)
                {
                    Log.Trace("ExtensionScheduler.NextTime: Auto-switching is disabled for " + entity);
                    return null;
                }

                Group group = ext.GetPrimaryGroup();
                var timeZone = group.GetTimeZoneInfo();
                // All schedule arithmetic works in the group's local wall-clock time; only the
                // final offset is added back to utcNow.
                var now = TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZone);

                LogExtensionState(ext, group, now, autoSwitch, autoInternal, "NextTime");

                Schedule hours = GetActiveSchedule(ext.Hours, group?.Hours, GlobalHours);
                Schedule breakTime = GetActiveSchedule(ext.BreakTime, group?.BreakTime, GlobalBreak);
                // Holidays count only if the extension's own hours neither ignore holidays nor are
                // always available; otherwise nearestHoliday stays at TimeSpan.MaxValue.
                OfficeHoliday[] holidays = UseHolidays(ext.Hours) ? GetHolidaysFor(group) : null;

                TimeSpan nearestChange = CalculateNearestEvent(hours, now);
                TimeSpan nearestBreak = autoSwitch ? CalculateNearestEvent(breakTime, now) : TimeSpan.MaxValue;
                TimeSpan nearestHoliday = GetNearestHolidayTrigger(holidays, now);

                // Choose the nearest future event.
                string Reason = "";
                var offset = TimeSpan.MaxValue;

                // Comparisons are strict, so ties favour the earlier check: if a holiday and an
                // office boundary are both 3 hours away, Reason stays HOLIDAY.
                if (nearestHoliday < offset)
                {
                    Reason = "HOLIDAY";
                    offset = nearestHoliday;
                }

                if (nearestChange < offset)
                {
                    Reason = "OFFICE";
                    offset = nearestChange;
                }

                if (nearestBreak < offset)
                {
                    Reason = "AWAY";
                    offset = nearestBreak;
                }

                // MaxValue here means no schedule or holiday produced a future boundary, so the
                // extension gets no trigger.
                if (offset == TimeSpan.MaxValue)
                {
                    Log.Debug("ExtensionScheduler.NextTime: No triggers for " + entity);
                    return null;
                }

                // Example: utcNow 08:00 UTC and an office end 7 hours away in local time give
                // 15:00 UTC.
                DateTime nextUtc = utcNow + offset;

                if (Logger.IsEnabled(LogLevel.Information))
                {
                    DateTime next = TimeZoneInfo.ConvertTimeFromUtc(nextUtc, timeZone);
                    string scheduledAt = $"{next} ({timeZone.Id})";
                    Logger.LogInformation("ExtensionScheduler.NextTime: [{Reason}] for {Entity} will be at {ScheduledAt}", Reason, entity, scheduledAt);
                }

                return nextUtc;
            }
        }

        private void Trigger(string entity)
        {
            using (DN dn = PhoneSystem.GetDNByNumber(entity))
            {
                // A number that no longer resolves to an extension is ignored.
                if (dn is Extension ext)
                    SyncState(ext);
            }
        }
        
        private void SyncState(Extension ext)
        {
            if (ext is null)
                return;

            string entity = ext.Number;

            // Either parameter can disable the functions but leave other working.
            GetSettings(ext, out bool autoSwitch, out bool autoInternal);

            if (!autoSwitch && !autoInternal)
            {
                Log.Trace("ExtensionScheduler.Trigger: Auto-switching is disabled for " + entity);
                return;
            }

            Group group = ext.GetPrimaryGroup();
            // Unlike NextTime, local time comes from the extension itself and not from utcNow
            // converted with the group's time zone.
            DateTime now = ext.GetLocalTime();

            LogExtensionState(ext, group, now, autoSwitch, autoInternal, "Trigger");

            // A missing office schedule counts as in office and a missing break schedule as not on
            // break, through the defaults passed to IsTimeInRange.
            bool workingTime = IsTimeInRange(now, ext.Hours, group?.Hours, GlobalHours, true);
            bool breakTime = IsTimeInRange(now, ext.BreakTime, group?.BreakTime, GlobalBreak, false);
            bool holiday = UseHolidays(ext.Hours) && IsHolidayFor(now, group);

            // A holiday overrides both schedules, so the extension ends up on Out of office (or
            // its mapped name) and internal-only.
            if (holiday)
            {
                workingTime = false;
                breakTime = false;
            }

            Log.Debug($"ExtensionScheduler {entity} assumed inOffice={workingTime} away={breakTime} holiday={holiday}");

            bool needsSave = false;

            if (autoSwitch)
            {
                string oldProfile = ext.CurrentProfile?.Name ?? "";

                // Without PROFILE_AUTOSWITCH enabled, an extension on Custom 1 or Custom 2 keeps
                // its profile, but the internal flag below is still updated.
                if (!SwitchCustomProfiles.Enabled && (oldProfile.Equals("Custom 1") || oldProfile.Equals("Custom 2")))
                {
                    Log.Debug("ExtensionScheduler.Trigger: Auto-switching is skipped for " + entity + " because of custom profile " + oldProfile);
                }
                else
                {
                    // Break wins over office hours: at 12:30, with a 12:00-13:00 break inside
                    // 09:00-17:00 hours, the profile is Away.
                    string newProfile = breakTime ? "Away" : workingTime ? "Available" : "Out of office";
                    // Example: if PROFILE_AWAY holds Lunch, Away becomes Lunch before it is
                    // compared with the current profile.
                    if (ProfileMapping.TryGetValue(newProfile, out string mappedProfile))
                    {
                        Logger.LogTrace("ExtensionScheduler Mapped profile {Profile} -> {Data}", newProfile, mappedProfile);
                        newProfile = mappedProfile;
                    }

                    if (oldProfile != newProfile)
                    {
                        Logger.LogInformation("ExtensionScheduler {Entity}.CurrentProfile = {Value}", entity, newProfile);
                        // The profile is matched by exact name; if none matches, the warning is
                        // logged and the current profile stays.
                        var fwd = ext.FwdProfiles.FirstOrDefault(x => x.Name == newProfile);
                        if (fwd != null)
                        {
                            ext.CurrentProfile = fwd;
                            needsSave = true;
                        }
                        else
                        {
                            Logger.LogWarning("ExtensionScheduler No such forwarding profile found!");
                        }
                    }
                }
            }

            if (autoInternal)
            {
                // Internal-only follows office hours alone: a break inside office hours leaves it
                // off, while evenings and holidays turn it on.
                bool isInternalNow = !workingTime;

                if (isInternalNow != ext.Internal)
                {
                    Logger.LogInformation("ExtensionScheduler {Entity}.Internal = {IsInternal}", entity, isInternalNow);
                    ext.Internal = isInternalNow;
                    needsSave = true;
                }
            }

            // A single Save covers both changes; when nothing changed, nothing is written.
            if (needsSave)
                ext.Save();
            else
                Log.Debug($"ExtensionScheduler {entity} no changes needed");
        }

        // Choose between office hours and holidays.
        private static bool UseHolidays(Schedule schedule)
        {
            // Example: a schedule typed ALLWAYS_AVAILABLE or flagged IgnoreHolidays returns false,
            // so holidays neither set the state nor create triggers.
            return !schedule.IgnoreHolidays && schedule.HoursType.Type != RuleHoursType.ALLWAYS_AVAILABLE;
        }

        // Value of global options tab.
        private Schedule GlobalHours { get; set; }
        private Schedule GlobalBreak { get; set; }
        /// <summary>
        /// Tenant holidays are read again on every access, unlike GlobalHours and GlobalBreak,
        /// which are cached and refreshed by TenantOfficeChanged.
        /// </summary>
        private OfficeHoliday[] GlobalHolidays
        {
            get
            {
                using (Tenant tenant = PhoneSystem.GetTenant())
                    return tenant.OfficeHolidays;
            }
        }

        private bool IsHolidayFor(DateTime now, Group group)
        {
            // Legacy groups, including a null primary group, use the tenant holiday check; other
            // groups use their own.
            if (IsLegacyGroup(group))
            {
                using (Tenant tenant = PhoneSystem.GetTenant())
                    return tenant.IsHoliday(now);
            }
            else
                return group.IsHoliday(now);
        }

        private OfficeHoliday[] GetHolidaysFor(Group group)
        {
            return IsLegacyGroup(group) ? GlobalHolidays : group.OfficeHolidays;
        }

        // Choose between schedules.
        private static Schedule GetActiveSchedule(Schedule ext, Schedule group, Schedule global)
        {
            // Walks from the extension schedule to the group's and then the tenant's, taking the
            // first one not set to SAME_AS_GROUP. Example: extension and group both SAME_AS_GROUP
            // gives global; a null group goes straight to global.
            if (!UsesParent(ext))
                return ext;

            if (group is not null && !UsesParent(group))
                return group;

            return global;
        }

        /// <summary>
        /// A group counts as legacy when it is absent or does not override holidays; its extensions
        /// take tenant holidays and are picked up by RescheduleBoundToGlobal.
        /// </summary>
        private static bool IsLegacyGroup(Group group) => group is null || !group.OverridesHolidays;

        // For an extension, a group, or a holiday; all work about the same.
        private static bool UsesParent(Schedule schedule) => schedule.HoursType.Type == RuleHoursType.SAME_AS_GROUP;

        /// <summary>
        /// The properties value is read as a bit set: bit value 2 enables profile switching and bit
        /// value 16 sets the second output, which callers use as autoInternal. Example: flags 18
        /// sets both, flags 16 only the second.
        /// </summary>
        private static void GetSettings(Extension ext, out bool autoSwitch, out bool blockOutbound)
        {
            int flags = ext.GetExtensionOfficeHoursProperties();
            autoSwitch = (flags & 2) != 0;
            blockOutbound = (flags & 16) != 0;
        }

        private void LogExtensionState(Extension ext, Group group, DateTime localTime, bool autoSwitch, bool autoInternal, string place)
        {
            if (Logger.IsEnabled(LogLevel.Information))
            {
                string legacy = IsLegacyGroup(group) ? "transparent " : "  ";
                string flags = ext.Hours.IgnoreHolidays ? "(ignore holidays)" : "";
                string hoursOn = $"{ext.Hours.HoursType.Type}{flags}";

                Logger.LogInformation("ExtensionScheduler.{Place}: {Number} of {Legacy}group '{GroupName}' has profile '{ProfileName}', office {Office}, break {BreakTime}, local time {LocalTime}, internal: {Internal}, autoSwitch: {AutoSwitch}, autoInternal: {AutoInternal}",
                    place, ext.Number, legacy, group?.Name, ext.CurrentProfile?.Name, hoursOn, ext.BreakTime.HoursType.Type, localTime, ext.Internal, autoSwitch, autoInternal);
            }
        }

        // Compute time until nearest future start or end of any period.
        private static TimeSpan CalculateNearestEvent(Schedule range, DateTime localNow)
        {
            // A null schedule, or one with no periods, returns TimeSpan.MaxValue, which callers
            // read as no trigger.
            var offset = TimeSpan.MaxValue;

            if (range != null)
            {
                foreach (var day in range)
                    if (day.Value.Any())
                    {
                        int oneWeek = 7;
                        // Days from today to this entry's weekday, 0 to 6. Example: now Wednesday
                        // (3), entry Monday (1): (1 - 3 + 7) % 7 = 5, so nextDayStart is next
                        // Monday at midnight.
                        int daysTillEvent = ((int)day.Key - (int)localNow.DayOfWeek + oneWeek) % oneWeek;
                        DateTime nextDayStart = localNow.Date.AddDays(daysTillEvent);
                        // Fast check - any event is not earlier than event time.
                        if (nextDayStart - localNow <= offset)
                        {
                            // The same weekday one week later, used when a time on nextDayStart
                            // has already passed; that can happen only when daysTillEvent is 0.
                            DateTime shiftedNextDayStart = localNow.Date.AddDays(daysTillEvent + oneWeek);
                            // Check times of every period in the day.
                            foreach (Schedule.PeriodOfDay range_time in day.Value)
                            {
                                // Example: Wednesday 10:00 with a Wednesday 09:00-17:00 period:
                                // begin is 1 hour past and moves to next Wednesday (6 days 23
                                // hours), end is 7 hours ahead, so offset becomes 7 hours. A
                                // boundary exactly at now gives zero and is kept.
                                var diffBegin = nextDayStart + range_time.begin - localNow;
                                if (diffBegin.Ticks < 0)
                                {
                                    diffBegin = shiftedNextDayStart + range_time.begin - localNow;
                                }
                                if (diffBegin < offset)
                                {
                                    offset = diffBegin;
                                }

                                var diffEnd = nextDayStart + range_time.end - localNow;
                                if (diffEnd.Ticks < 0)
                                {
                                    diffEnd = shiftedNextDayStart + range_time.end - localNow;
                                }
                                if (diffEnd < offset)
                                {
                                    offset = diffEnd;
                                }
                            }
                        }
                    }
            }

            return offset;
        }

        private static TimeSpan GetNearestHolidayTrigger(OfficeHoliday[] holidays, DateTime now)
        {
            var offset = TimeSpan.MaxValue;

            // A null array is treated as empty, giving TimeSpan.MaxValue.
            foreach (OfficeHoliday holiday in holidays ?? Array.Empty<OfficeHoliday>())
            {
                int startYear = holiday.Year;
                int endYear = holiday.YearEnd;

                // Recurrent holidays are placed in the current year and moved a year forward below
                // if already past; a non-recurrent one with YearEnd 0 ends in the current year.
                if (holiday.IsRecurrent)
                {
                    startYear = now.Year;
                    endYear = now.Year;
                }

                if (endYear == 0)
                    endYear = now.Year;

                // A zero end month, end day or end time falls back to the start month, the start
                // day and 23:59:59; these defaults are written back onto the holiday object.
                if (holiday.MonthEnd == 0)
                    holiday.MonthEnd = holiday.Month;

                if (holiday.DayEnd == 0)
                    holiday.DayEnd = holiday.Day;

                if (holiday.TimeOfEndDate.TotalMilliseconds == 0)
                    holiday.TimeOfEndDate = new TimeSpan(23, 59, 59);

                var start = new DateTime(startYear, (int)holiday.Month, (int)holiday.Day,
                    holiday.TimeOfStartDate.Hours, holiday.TimeOfStartDate.Minutes, holiday.TimeOfStartDate.Seconds);

                var end = new DateTime(endYear, (int)holiday.MonthEnd, (int)holiday.DayEnd,
                    holiday.TimeOfEndDate.Hours, holiday.TimeOfEndDate.Minutes, holiday.TimeOfEndDate.Seconds);

                // Example: a recurrent 25 December holiday checked at noon that day: start has
                // passed and moves a year on, while end at 23:59:59 is 11:59:59 ahead and becomes
                // the trigger.
                if (holiday.IsRecurrent)
                {
                    if (now > start)
                    {
                        start = start.AddYears(1);
                    }

                    if (now > end)
                    {
                        end = end.AddYears(1);
                    }
                }

                TimeSpan difference = start - now;
                // Only strictly future boundaries count, so a start or end equal to now is
                // skipped.
                if (difference < offset && difference.TotalMilliseconds > 0)
                {
                    offset = difference;
                }

                difference = end - now;
                if (difference < offset && difference.TotalMilliseconds > 0)
                {
                    offset = difference;
                }
            }

            return offset;
        }

        // Locally implement Schedule.IsActiveTime to handle properly the case of a null schedule.
        // Use the inner schedule if present, with the outer ones as fallback; if it is null, use the caller's default.
        private static bool IsTimeInRange(DateTime time, Schedule range, Schedule parent, Schedule global, bool default_value)
        {
            // The extension schedule decides, with group and tenant schedules passed as fallbacks;
            // the group is left out of the array when null. A null extension schedule yields
            // default_value, which SyncState sets to true for office hours and false for breaks.
            return parent != null
                ? (range?.IsActiveTime(time, new Schedule[] { parent, global }) ?? default_value)
                : (range?.IsActiveTime(time, new Schedule[] { global }) ?? default_value);
        }

        private void ParameterChanged(NotificationEventArgs arg, UpdateOperation op)
        {
            // Only the three profile parameters matter; the new value is read again from the phone
            // system and not taken from the event.
            if (arg.ConfObject is Parameter param && Parameter2Profile.TryGetValue(param.Name, out string profile))
            {
                UpdateProfileSetting(param.Name, profile);
            }
        }

        private void UpdateProfileSetting(string parameter, string profile)
        {
            string newValue = PhoneSystem.GetParameterValue(parameter);
            // An empty or missing parameter maps the profile to its own name. Example: PROFILE_DND
            // empty gives ProfileMapping[Out of office] = Out of office.
            if (string.IsNullOrEmpty(newValue))
                newValue = profile;

            ProfileMapping[profile] = newValue;
        }
    }
}
