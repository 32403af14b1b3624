/*
 * Mirrors one mailbox's calendar into Quartz triggers for a single shared profile-change job. A
 * background loop waits for Sync signals and pulls calendar changes from Exchange in batches. It
 * turns each created, updated or deleted item into triggers grouped by item id, so an item's
 * triggers and its scheduler calendar can be dropped together. Recurring masters become cron or
 * interval triggers: modified and deleted occurrences are excluded from the series, and modified
 * ones are scheduled on their own. Complete must be called to stop the loop and delete the job and
 * every calendar named after the mailbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using Quartz;
using Quartz.Impl.Calendar;
using Quartz.Impl.Matchers;

namespace Integration.Exchange.Calendar
{    
    class UserCalendarSync : IUserCalendarSync
    {
        /// <summary>
        /// Maximum number of changes requested per SyncFolderItems call; a larger backlog is
        /// drained by looping while more changes remain.
        /// </summary>
        private const int SYNC_COUNT = 512;
        /// <summary>
        /// Sync cursor from the last fully processed batch. It is null on the first pass, so the
        /// first sync returns every calendar item and later passes return only what changed since.
        /// </summary>
        private string syncState;
        private readonly ExchangeService _service;
        private readonly IScheduler _scheduler;
        private readonly string _email;
        /// <summary>
        /// Key of the one durable job that all of this mailbox's triggers point to: name
        /// ChangeProfile, group the email.
        /// </summary>
        private readonly JobKey _changeProfileJobKey;
        /// <summary>
        /// Signalled by Sync and awaited by the background loop, which runs one synchronization per
        /// wake-up.
        /// </summary>
        private readonly AsyncAutoResetEvent _syncEvent = new AsyncAutoResetEvent(false);
        /// <summary>
        /// Completed when the background loop exits, so Complete can wait until no synchronization
        /// is in flight.
        /// </summary>
        private readonly TaskCompletionSource<bool> _complete = new TaskCompletionSource<bool>();
        /// <summary>
        /// Linked to the caller's token, so either the caller or Complete can stop the loop.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;

        /// <summary>
        /// Used to rebind recurring masters. The sync itself fetches only the single-appointment
        /// properties, and building schedules needs the recurrence and occurrence data.
        /// </summary>
        private static readonly PropertySet _masterAppointmentPropertySet =
            new PropertySet(
                AppointmentSchema.Start,
                AppointmentSchema.End,
                AppointmentSchema.LegacyFreeBusyStatus,
                ItemSchema.Id,
                AppointmentSchema.AppointmentType,
                ItemSchema.Subject,
                AppointmentSchema.Recurrence,
                AppointmentSchema.DeletedOccurrences,
                AppointmentSchema.ModifiedOccurrences);

        /// <summary>
        /// Requested for every synced item and for each modified occurrence; enough to decide
        /// whether an appointment matters and to time its trigger.
        /// </summary>
        private static readonly PropertySet _singleAppointmentPropertySet =
            new PropertySet(
                AppointmentSchema.Start,
                AppointmentSchema.End,
                AppointmentSchema.LegacyFreeBusyStatus,
                ItemSchema.Id,
                AppointmentSchema.AppointmentType,
                ItemSchema.Subject);
        
        public string Email => _email;

        public UserCalendarSync(IScheduler scheduler, IExchangeCredentials credentials, string email,  CancellationToken token)
        {
            _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            _scheduler = scheduler;
            _email = email;
            // Every call is made as the mailbox owner through impersonation, using the shared
            // service credentials.
            _service = new ExchangeService(credentials.Version)
            {
                Credentials = credentials.Credentials,
                UseDefaultCredentials = false,
                ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, _email)
            };
            // With no configured URL, Url stays unset here and SynchronizeCalendar runs
            // autodiscover on first use.
            if (!string.IsNullOrEmpty(credentials.ServerURL))
            {
                _service.Url = new Uri(credentials.ServerURL);
            }

            _changeProfileJobKey = new JobKey("ChangeProfile", _email);
            // The job is stored durably because it is added without triggers, and Quartz refuses a
            // non-durable job with none. With replace set to false, AddJob fails if a job with
            // this key already exists.
            var changeStatusJob = JobBuilder
                .Create<ExtensionChangeProfileJob>()
                .UsingJobData(ExtensionChangeProfileJob.EMAIL, email)
                .WithIdentity(_changeProfileJobKey)
                .StoreDurably()
                .Build();
            _scheduler.AddJob(changeStatusJob, false, token).Wait(token);
            Log.Debug($"Created user calendar for {_email}");
            // The loop is started before the first signal so the initial full sync is picked up;
            // the async void method returns to here at its first await.
            WaitForSynchronization();
            Sync();
        }       

        public void Sync()
        {
            // Only signals the loop; the sync itself runs in the background, so callers never wait
            // on Exchange.
            Task.Run(() => _syncEvent.Set());
        }

        /// <summary>
        /// Runs for the object's lifetime: it waits for a signal, synchronizes, and repeats until
        /// cancelled. A failed pass is logged and the loop keeps waiting, so a later Sync retries
        /// from the last saved sync state.
        /// </summary>
        private async void WaitForSynchronization()
        {
            try
            {
                while (!_tokenSource.IsCancellationRequested)
                {
                    await _syncEvent.WaitAsync(_tokenSource.Token);
                    try
                    {
                        Log.Debug($"Synchronize calendar for {_email}");
                        await SynchronizeCalendar();
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error synchronizing calendar for user {0} : {1}", _email, e.Message);
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }

            // Reached only once cancellation has ended the loop; this releases Complete.
            _complete.TrySetResult(true);
        }

        private async Task SynchronizeCalendar()
        {
            // Captured once so every item in this pass is judged against the same moment;
            // appointments already over by then get no triggers.
            var now = DateTime.Now;
            for (var moreChanges = true; moreChanges;)
            {
                // Autodiscover runs only while no URL is known. It sets Url, so later passes skip
                // it.
                if (_service.Url == null)
                {
                    _service.AutodiscoverUrl(_email, IsAutodiscoverRedirectionAllowed);
                }
                var changes = await _service.SyncFolderItems(WellKnownFolderName.Calendar, _singleAppointmentPropertySet, null, SYNC_COUNT, SyncFolderItemsScope.NormalItems, syncState)
                    .WithCancellation(_tokenSource.Token);
                foreach (var itemChange in changes)
                {
                    // Returns mid-batch without advancing syncState.
                    if (_tokenSource.IsCancellationRequested)
                        return;
                    await ProcessCalendarItemChange(now, itemChange).ConfigureAwait(false);
                }
                Log.Debug($"Processed {changes.Count} calendar events for {_email}");
                moreChanges = changes.MoreChangesAvailable;
                // Saved only after the whole batch is processed, so a pass that throws leaves the
                // cursor where it was and the same changes are fetched on the next Sync.
                syncState = changes.SyncState;
            }
        }

        /// <summary>
        /// Accepts an autodiscover redirection only to an absolute HTTPS URL; an http address or a
        /// relative path is refused.
        /// </summary>
        private static bool IsAutodiscoverRedirectionAllowed(string redirectionUrl)
        {
            return Uri.TryCreate(redirectionUrl, UriKind.Absolute, out var redirectionUri)
                   && string.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each Exchange item maps to a trigger group named email plus item id. An update is
        /// handled as delete then add, which replaces all of that item's triggers and its calendar.
        /// Errors are logged per item, so one bad appointment does not stop the rest of the batch.
        /// </summary>
        private async Task ProcessCalendarItemChange(DateTime now, ItemChange itemChange)
        {
            try
            {
                var appointment = itemChange.Item as Appointment;
                var group = _email + itemChange.ItemId;
                switch (itemChange.ChangeType)
                {
                    case ChangeType.Create:
                        await AddAppointment(group, appointment, now);
                        break;
                    case ChangeType.Delete:
                        await DeleteAppointment(group).ConfigureAwait(false);
                        break;
                    case ChangeType.Update:
                        await DeleteAppointment(group).ConfigureAwait(false);
                        await AddAppointment(group, appointment, now);
                        break;
                }
            }
            catch (NotImplementedException e)
            {
                Log.Error(e.Message);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Turns a recurrence into one or more triggers that start at the series start in UTC and
        /// end after the day of the recurrence end date, if there is one. Times of day in the cron text come from
        /// the local start. For series repeating every n weeks or months with n above 1, the cron
        /// still fires every week or month, and the interval is returned through optionalCalendar
        /// for the caller to attach.
        /// </summary>
        private static List<TriggerBuilder> CreateRecurringAppointmentTriggerBuilders(Appointment appointment, ref BaseCalendar optionalCalendar)
        {
            var builders = new List<TriggerBuilder>();
            var startLocal = appointment.Start;
            var start = appointment.Start.ToUniversalTime();

            switch (appointment.Recurrence)
            {
                case Recurrence.DailyPattern pattern:
                    // Fires every Interval days from the start, keeping the local hour across
                    // daylight-saving changes.
                    builders.Add(TriggerBuilder.Create().WithCalendarIntervalSchedule(x =>
                        x.WithIntervalInDays(pattern.Interval).PreserveHourOfDayAcrossDaylightSavings(true)));
                    break;
                case Recurrence.WeeklyPattern pattern:
                    var days = string.Empty;
                    // Each day value is shifted up by one and joined with commas. For example,
                    // values 1 and 3 become 2,4, which gives 0 30 9 ? * 2,4 for a 09:30 start.
                    foreach (var day in pattern.DaysOfTheWeek)
                    {
                        var d = (int)day + 1;
                        var tmp = d.ToString();

                        days += days.Length > 0 ? "," + tmp : tmp;
                    }                    

                    string weeklyPattern = $"0 {startLocal.Minute} {startLocal.Hour} ? * {days}";
                    if (pattern.Interval > 1)
                    {
                        optionalCalendar = new WeekIntervalCalendar(start, pattern.Interval);
                    }
                    builders.Add(TriggerBuilder.Create().WithCronSchedule(weeklyPattern));                    
                    break;
                case Recurrence.MonthlyPattern pattern:
                    // Days 29 and 30 do not exist in every February, so February uses its last day
                    // and the other months keep the day. For example, day 30 at 08:00 gives 0 0 8
                    // L 2 ? plus 0 0 8 30 1,3-12 ?.
                    switch (pattern.DayOfMonth)
                    {
                        case 29:
                        case 30:
                            builders.Add(TriggerBuilder.Create().WithCronSchedule($"0 {startLocal.Minute} {startLocal.Hour} L 2 ?"));
                            builders.Add(TriggerBuilder.Create().WithCronSchedule($"0 {startLocal.Minute} {startLocal.Hour} {pattern.DayOfMonth} 1,3-12 ?"));
                            break;
                        // Day 31 maps to the last day of every month, so shorter months still
                        // fire.
                        case 31:
                            builders.Add(TriggerBuilder.Create().WithCronSchedule($"0 {startLocal.Minute} {startLocal.Hour} L * ?"));                            
                            break;
                        default:
                            builders.Add(TriggerBuilder.Create().WithCronSchedule($"0 {startLocal.Minute} {startLocal.Hour} {pattern.DayOfMonth} * ?"));
                            break;
                    }
                    if (pattern.Interval > 1)
                    {
                        optionalCalendar = new MonthIntervalCalendar(start, pattern.Interval);
                    }
                    break;
                case Recurrence.RelativeMonthlyPattern pattern:
                    // Uses the cron day#n form with both enum values shifted up by one, and the
                    // dayL form for the last index. For example, day value 1 and index value 1
                    // give 2#2, the second cron day 2 of the month.
                    var monthlyPattern = $"0 {startLocal.Minute} {startLocal.Hour} ? * {(int)pattern.DayOfTheWeek + 1}{(pattern.DayOfTheWeekIndex == DayOfTheWeekIndex.Last ? "L" : "#" + ((int)pattern.DayOfTheWeekIndex + 1))}";
                    if (pattern.Interval > 1)
                    {
                        optionalCalendar = new MonthIntervalCalendar(start, pattern.Interval);
                    }
                    builders.Add(TriggerBuilder.Create().WithCronSchedule(monthlyPattern));
                    break;                
                case Recurrence.YearlyPattern pattern:                    
                    // The month value is used as is, since both count from 1. 29 February becomes L,
                    // so the trigger fires on the last day of February in years without that date.
                    builders.Add(TriggerBuilder.Create().WithCronSchedule($"0 {startLocal.Minute} {startLocal.Hour} {(pattern.Month == Month.February && pattern.DayOfMonth == 29 ? "L" : pattern.DayOfMonth.ToString())} {(int)pattern.Month} ? *"));
                    break;
                case Recurrence.RelativeYearlyPattern pattern:
                    var yearlyPattern = $"0 {startLocal.Minute} {startLocal.Hour} ? {(int)pattern.Month} {(int)pattern.DayOfTheWeek+1}{(pattern.DayOfTheWeekIndex == DayOfTheWeekIndex.Last ? "L" : "#" + ((int)pattern.DayOfTheWeekIndex+1))} *";
                    builders.Add(TriggerBuilder.Create().WithCronSchedule(yearlyPattern));
                    break;
                default:
                    // Thrown before anything is scheduled, so the item gets no triggers;
                    // ProcessCalendarItemChange logs the error.
                    throw new Exception("Unknown recurrence pattern");
            }
            
            foreach (var builder in builders)
            {
                // Each trigger carries the appointment in its job data, so the shared job receives
                // it with every firing.
                var jobDataMap = new JobDataMap();
                jobDataMap.Add(ExtensionChangeProfileJob.APPOINTMENT, appointment);
                builder.StartAt(start)
                    .WithDescription(appointment.Subject)
                    .UsingJobData(jobDataMap);
                // Without an end date, the series triggers run indefinitely.
                if (appointment.Recurrence.EndDate != null)
                {
                    builder.EndAt(appointment.Recurrence.EndDate.Value.AddDays(1).ToUniversalTime());
                }
            }
            return builders;
        }

        /// <summary>
        /// Fills builders for one recurring master. Modified occurrences are bound and scheduled as
        /// single appointments, and their original dates are excluded from the series. The series
        /// itself is added only if the master is still relevant, with deleted dates also excluded.
        /// All exclusions and any interval calendar go under the one scheduler calendar
        /// optionalCalendarName.
        /// </summary>
        private async Task ProcessRecurringMaster(List<TriggerBuilder> builders, Appointment appointment, DateTime now, string optionalCalendarName)
        {
            var deleted = new HolidayCalendar();
            if (appointment.ModifiedOccurrences != null)
            {
                foreach (var o in appointment.ModifiedOccurrences)
                {
                    deleted.AddExcludedDate(o.OriginalStart);
                    var origApp = await Appointment.Bind(_service, o.ItemId, _singleAppointmentPropertySet).ConfigureAwait(false);
                    ProcessSingleAppointment(builders, origApp, now);
                }
            }

            if (IsRecurringMasterIntresting(appointment, now))
            {
                if (appointment.DeletedOccurrences != null)
                {
                    foreach (var o in appointment.DeletedOccurrences)
                    {
                        deleted.AddExcludedDate(o.OriginalStart);
                    }
                }
                BaseCalendar optionalCalendar = null;
                var recurringSeriesBuilders = CreateRecurringAppointmentTriggerBuilders(appointment, ref optionalCalendar);
                // When dates are excluded, the holiday calendar wraps the interval calendar as its
                // base so both rules apply; otherwise the interval calendar, if any, is used
                // alone.
                if (deleted.ExcludedDates.Count > 0)
                {
                    deleted.CalendarBase = optionalCalendar;
                    optionalCalendar = deleted;
                }

                if (optionalCalendar != null)
                {
                    // Replaces any calendar of the same name but leaves existing triggers alone;
                    // on an update, DeleteAppointment has already removed the item's old triggers.
                    await _scheduler.AddCalendar(optionalCalendarName, optionalCalendar, true, false).ConfigureAwait(false);
                }

                foreach (var builder in recurringSeriesBuilders)
                {
                    if (optionalCalendar != null)
                    {
                        builder.ModifiedByCalendar(optionalCalendarName);
                    }
                    builders.Add(builder);
                }
            }
        }

        /// <summary>
        /// Adds a one-off trigger at the appointment's start, with its end time as the trigger end,
        /// only when the appointment matters and has not ended.
        /// </summary>
        private static void ProcessSingleAppointment(List<TriggerBuilder> builders, Appointment appointment, DateTime now)
        {
            if (!IsSingleAppointmentIntresting(appointment, now)) return;

            var jobDataMap = new JobDataMap();
            jobDataMap.Add(ExtensionChangeProfileJob.APPOINTMENT, appointment);
            var builder = TriggerBuilder.Create().StartAt(appointment.Start.ToUniversalTime())
                .EndAt(appointment.End.ToUniversalTime())
                .WithDescription(appointment.Subject)
                .UsingJobData(jobDataMap);
            builders.Add(builder);
        }

        /// <summary>
        /// Builds every trigger for one item and schedules them against the shared job, named 1, 2,
        /// 3 and so on within the item's group. For example, a master with one modified occurrence
        /// yields trigger 1 for the occurrence and trigger 2 for the series.
        /// </summary>
        private async Task AddAppointment(string group, Appointment appointment, DateTime now)
        {
            var builders = new List<TriggerBuilder>();
            if (appointment.AppointmentType == AppointmentType.RecurringMaster)
            {
                // Rebinds with the master property set because the synced item lacks recurrence
                // and occurrence data.
                var masterAppointment = await Appointment.Bind(_service, appointment.Id, _masterAppointmentPropertySet).ConfigureAwait(false);
                await ProcessRecurringMaster(builders, masterAppointment, now, CalendarName(group)).ConfigureAwait(false);
            }
            else
            {
                ProcessSingleAppointment(builders, appointment, now);
            }
            var triggerIndex = 1;
            foreach (var builder in builders)
            {
                var trigger = builder.ForJob(_changeProfileJobKey).WithIdentity(triggerIndex++.ToString(), group).Build();
                await _scheduler.ScheduleJob(trigger);
            }
        }

        /// <summary>
        /// The email prefix lets Complete find and delete every calendar of this mailbox.
        /// </summary>
        private string CalendarName(string group)
        {
            return _email + group;
        }

        /// <summary>
        /// Removes all triggers in the item's group and then its calendar. It runs for deletes and
        /// before re-adding on updates; the keys are copied to a list before unscheduling.
        /// </summary>
        private async Task DeleteAppointment(string group)
        {
            var keys = await _scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(group)).ConfigureAwait(false);
            foreach (var key in keys.ToList())
            {
                await _scheduler.UnscheduleJob(key).ConfigureAwait(false);
            }
            await _scheduler.DeleteCalendar(CalendarName(group)).ConfigureAwait(false);
        }

        /// <summary>
        /// An appointment matters only if it is shown as out of office or working elsewhere and has
        /// not yet ended. Reading a property the server did not return throws, and such items are
        /// skipped.
        /// </summary>
        private static bool IsSingleAppointmentIntresting(Appointment appointment, DateTime now)
        {
            try
            {
                return IsFreeBusyStatusIntresting(appointment.LegacyFreeBusyStatus) && appointment.End > now;
            }
            catch (Exception)
            {
                Log.Error("Single appointment data was not presented by server");
                return false;
            }
        }

        /// <summary>
        /// A series matters while its status is one of those two and it has no end date or its
        /// end day has not yet passed.
        /// </summary>
        private static bool IsRecurringMasterIntresting(Appointment appointment, DateTime now)
        {
            try
            {
                return IsFreeBusyStatusIntresting(appointment.LegacyFreeBusyStatus) && (appointment.Recurrence.EndDate == null ||
                       appointment.Recurrence.EndDate.Value.AddDays(1) > now);
            }
            catch (Exception)
            {
                Log.Error("Recurring master data was not presented by server");
                return false;
            }
        }

        private static bool IsFreeBusyStatusIntresting(LegacyFreeBusyStatus status)
        {
            return status == LegacyFreeBusyStatus.WorkingElsewhere || status == LegacyFreeBusyStatus.OOF;
        }

        /// <summary>
        /// Cancels the loop and waits for it to exit before cleanup, so no sync can add triggers
        /// after the job is gone. Deleting the job also removes its triggers in Quartz, and
        /// calendars are then removed by the email prefix.
        /// </summary>
        public async Task Complete()
        {
            _tokenSource.Cancel();
            await _complete.Task;
            _tokenSource.Dispose();
            await _scheduler.DeleteJob(_changeProfileJobKey).ConfigureAwait(false);
            var names = await _scheduler.GetCalendarNames().ConfigureAwait(false);
            foreach (var name in names)
            {
                if (name.StartsWith(_email, StringComparison.Ordinal))
                {
                    await _scheduler.DeleteCalendar(name).ConfigureAwait(false);
                }
            }
            Log.Debug($"Completed user calendar for {_email}");
        }
    }
}
