/*
 * Hosted service that drives the Exchange sync job through Quartz. On start it stores one durable
 * job under a fixed key, replaces the daily trigger built from CDM_EX_TIME, fires one immediate
 * run, asks the calendar sync service to resync, and then listens for inserted or updated
 * phone-system objects. A change to CDM_EX_RESET repeats the scheduling and resync steps. On stop
 * it detaches the handlers and waits for the calendar sync service to complete.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Integration.Exchange.Autofac;
using Integration.Exchange.Calendar;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;
using QuareZa;

namespace Integration.Exchange
{
    public class ExchangeConnectorService : IHostedService
    {
        private readonly IScheduler _scheduler;

        /// <summary>
        /// Created in StartAsync and cleared in StopAsync, so it is null before start and after
        /// stop; the reset path uses a null-conditional call for this reason.
        /// </summary>
        private CalendarSyncService _calendarSyncService;
        private readonly JobKey _exchangeSyncJobKey;
        private readonly TriggerKey _recurringSyncTriggerKey;
        private readonly IPhoneSystem _phoneSystem;
        private const string Group = "ExchangeConnectorService";
        private readonly ILicenseService _licenseService;

        

        private readonly ILogger<ExchangeConnectorService> logger;
        public ExchangeConnectorService(IScheduler scheduler, IPhoneSystem phoneSystem,
            ILicenseService licenseService,
            ILogger<ExchangeConnectorService> logger)
        {
            _licenseService = licenseService;
            this.logger = logger;
            _phoneSystem = phoneSystem;
            _scheduler = scheduler;
            // Fixed job and trigger keys let each reschedule replace the same job and unschedule
            // the same daily trigger, instead of adding copies.
            _exchangeSyncJobKey = new JobKey("SOLLAVEXExchangeConnector", Group);
            _recurringSyncTriggerKey = new TriggerKey("SOLLAVEXRecurringSyncTrigger", Group);
        }

        public override string ToString()
        {
            return "Exchange Connector service";
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // The factory builds a new ExchangeCredentials each time it is invoked, so the stored
            // parameters are read at that moment.
            _calendarSyncService = new CalendarSyncService(_licenseService, _scheduler, ()=> new ExchangeCredentials());

            // The job must be stored before any trigger is scheduled, because both triggers refer
            // to it only by key.
            await AddExchangeSyncJob().ConfigureAwait(false);
            await ScheduleRecurringSync().ConfigureAwait(false);
            await ScheduleRunOnceSync().ConfigureAwait(false);

            _calendarSyncService.Resync();

            _phoneSystem.Inserted += Root_Updated;
            _phoneSystem.Updated += Root_Updated;
        }

        private Task AddExchangeSyncJob()
        {
            //create job to run the connector service
            var job = JobBuilder.Create<SchedulerJob>()
                .WithIdentity(_exchangeSyncJobKey)
                .StoreDurably()
                .Build();
            // Replace is true, so a restart overwrites the stored job definition instead of
            // failing on a duplicate key.
            return _scheduler.AddJob(job, true);
        }

        private async Task ScheduleRecurringSync()
        {
            // The old trigger is removed first so this method can run again after a parameter
            // change; when the new time is missing or invalid, no daily sync remains.
            await _scheduler.UnscheduleJob(_recurringSyncTriggerKey).ConfigureAwait(false);

            var cdm = _phoneSystem.GetParameterValue("CDM_EX_TIME");
            if (cdm == null)
            {
                logger.LogInformation("CDM_EX_TIME is not specified, no recurring sync started");
                return;
            }

            var time = cdm.Replace(" ", "");
   
            // After spaces are removed, this accepts four digits from 0000 to 2359. For example,
            // "07 30" becomes "0730" and passes, while "2400" or "7:30" is rejected.
            if (string.IsNullOrEmpty(time) || !Regex.Match(time, "^([01][0-9]|2[0-3])[0-5][0-9]$").Success)
            {
                logger.LogInformation("CDM_EX_TIME is empty or in invalid format, no recurring sync started. Required format is hhmm");
                return;
            }


            TimeOfDay t = TimeOfDay.HourAndMinuteOfDay(ParseMilitaryTimeHour(time), ParseMilitaryTimeMinute(time));

            logger.LogInformation("Schedule Exchange sync for {TimeOfDay}", t);
            //create trigger to add recurring sync
            var trigger = TriggerBuilder.Create()
                .WithDailyTimeIntervalSchedule(s =>
                {
                    // Ending after a count of one fires once per day at the start time; a missed
                    // firing is skipped rather than run late.
                    s.OnEveryDay()
                        .StartingDailyAt(t)
                        .WithMisfireHandlingInstructionDoNothing()
                        .EndingDailyAfterCount(1);
                })
                .WithIdentity(_recurringSyncTriggerKey)
                .ForJob(_exchangeSyncJobKey)
                .Build();

            await _scheduler.ScheduleJob(trigger).ConfigureAwait(false);
        }

        /// <summary>
        /// The trigger has no identity, so Quartz assigns one and each call adds another one-shot
        /// run; DisallowConcurrentExecution on SchedulerJob keeps these runs from overlapping.
        /// </summary>
        private Task<DateTimeOffset> ScheduleRunOnceSync()
        {
            var trigger = TriggerBuilder.Create()
                .StartNow()
                .ForJob(_exchangeSyncJobKey)
                .Build();

            return _scheduler.ScheduleJob(trigger);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _phoneSystem.Inserted -= Root_Updated;
            _phoneSystem.Updated -= Root_Updated;
            if (_calendarSyncService != null)
            {
                await _calendarSyncService.Complete().ConfigureAwait(false);
                _calendarSyncService = null;
            }
        }


        /// <summary>
        /// Reads the first two characters as the hour, e.g. "1845" gives 18; the regex in
        /// ScheduleRecurringSync already limits them to 00 through 23.
        /// </summary>
        private static int ParseMilitaryTimeHour(string time)
        {
            var hour = int.Parse(time.Substring(0, 2));
            if (hour >= 24)
            {
                throw new ArgumentOutOfRangeException("Invalid hour");
            }
            return hour;
        }

        private static int ParseMilitaryTimeMinute(string time)
        {
            var minute = int.Parse(time.Substring(2, 2));
            if (minute >= 60)
            {
                throw new ArgumentOutOfRangeException("Invalid minute");
            }
            return minute;
        }




        private async Task ProcessParameterChange(Parameter pr)
        {
            // Only CDM_EX_RESET causes rescheduling here, so a changed CDM_EX_TIME takes effect on
            // the next reset or restart.
            if (pr.Name == "CDM_EX_RESET")
            {
                await ProcessConfigurationParameterChange().ConfigureAwait(false);
            }
        }

        private async Task ProcessConfigurationParameterChange()
        {
            await ScheduleRecurringSync().ConfigureAwait(false);
            await ScheduleRunOnceSync().ConfigureAwait(false);
            _calendarSyncService?.Resync();
        }

        private void Root_Updated(object sender, NotificationEventArgs e)
        {
            if (e.ConfObject is Parameter pr)
            {

                // The event handler is synchronous, so it blocks until rescheduling and resync
                // have finished.
                ProcessParameterChange(pr).Wait();
            }
        }
    }
}
