/*
 * Runs database maintenance on a weekly schedule and on demand. A delayed task, built in the
 * constructor from CalculateNextStart and DoMaintenance, waits until the next Sunday at the
 * configured hour. It then reindexes the tables in _tables, but only when no calls are active.
 * Parameter-change notifications either reschedule that task when the hour changes, or start a
 * full vacuum plus reindex in the background when DBMAINTENANCE_START becomes "1".
 * DBMAINTENANCE_STATE holds "1" while a run is in progress, which blocks a second manual run.
 */
using Npgsql;
using System;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Hosting;
using _torreLin.ObjectModelManager;
using Microsoft.Extensions.Logging;

namespace _torreLin
{
    class DbMaintenanceTask : IHostedService
    {
        public DbMaintenanceTask(CreateDelayedTask createDelayedTask,IPhoneSystem phoneSystem, IObjectModelManager objectModelManager,NpgsqlDataSource db, ILogger<DbMaintenanceTask> logger)
        {
            _db = db;
            this.logger = logger;
            _phoneSystem = phoneSystem;
            this.objectModelManager = objectModelManager;
            _task= createDelayedTask.Invoke(CalculateNextStart, DoMaintenance, "Maintenance Task", true);
            // Both parameters are cleared at construction, so a "1" already stored neither makes a
            // run look in progress nor triggers one.
            _phoneSystem.SetParameter("DBMAINTENANCE_STATE", "0");
            _phoneSystem.SetParameter("DBMAINTENANCE_START", "0");
        }


        public Task StartAsync(CancellationToken cancellationToken)
        {
            Refresh();
            this.objectModelManager.ParameterChanged += Instance_ParameterChanged;
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            this.objectModelManager.ParameterChanged -= Instance_ParameterChanged;
            await _task.Stop();
        }

        void Refresh()
        {
            // The loop must finish before restarting, because StartAsScheduled is ignored while
            // the task still counts as running.
            _task.Stop().Wait();
            _task.StartAsScheduled();
        }

        Task DoMaintenance(CancellationToken cancellationToken)
        {
            var activeCallsCount = _phoneSystem.GetActiveConnectionsByCallID().Count;
            // Maintenance only runs when no calls are active; a skipped run is not retried until
            // the next scheduled start.
            if (activeCallsCount == 0)
            {
                // NextTrigger set this flag when the run was scheduled, so a negative hour
                // disables runs while the weekly schedule keeps going.
                if(_enableMaintenance)
                {
                    // Passing null as the vacuum command skips the per-table vacuum, so the
                    // scheduled run only reindexes each table.
                    DoDbMaintenance(null);
                }else
                {
                    logger.LogInformation("Database maintenance task is disabled");
                }
            }
            else
            {
                logger.LogInformation("There are active call(s) currently in the system. Skipping maintenance task");
            }
            return Task.CompletedTask;
        }


        void DoDbMaintenance(string? full)
        {
            // The state stays "1" for the whole run and is reset after the catch, so it is cleared
            // even when maintenance fails.
            _phoneSystem.SetParameter("DBMAINTENANCE_STATE", "1");
            try
            {
                logger.LogInformation("Database maintenance task is started");
                _db.CreateMaintenanceTaskAsync(logger, _tables, false, full, true).DoAction();
                logger.LogInformation("Database maintenance task is finished");
                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Information, "System Manager", 10027, new string[] { "" }, false);
            }
            catch (Exception e)
            {
                logger.LogError(e, "DB maintenance has failed");
            }
            _phoneSystem.SetParameter("DBMAINTENANCE_STATE", "0");
        }

        TimeSpan CalculateNextStart()
        {
            DateTime next = NextTrigger;
            // NextTrigger is today only on a Sunday; if that hour has already passed, the run
            // moves a week ahead. For example, at Sunday 03:00 with hour 2, the result is 02:00
            // the following Sunday.
            if (next < DateTime.Now)
                next = next.AddDays(7);
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Next Database maintenance task will be started at: {ScheduledAt}", next.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return next - DateTime.Now;
        }


        private static readonly string[] _tables = new string[]
        {
"cl_calls",
"cl_participants",
"cl_party_info",
"cl_segments",
"cl_quality",
"myphone_callhistory_v14",
"callcent_queuecalls",
"callcent_ag_queuestatus",
"callcent_ag_dropped_calls",
"chat_conversation",
"chat_results",
"chat_conversation_member",
"chat_message",
"chat_participant",
"chattemplate",
"chattemplate_category",
"chattemplate_language",
"s_scheduledconf",
"s_sbc",
"s_push",
"s_qcallback",
"audit_log",
"phonebook",
"blacklist",
"eventlog",
"recordings",
"recording_participant",
"s_wmpolling",
"s_voicemail",
"s_websitelink",
"s_geolocation",
"s_trunklocation"
        };

        private readonly IPhoneSystem _phoneSystem;
        private readonly IObjectModelManager objectModelManager;

        const string MaintenanceParamName = "MAINTENANCETASKS_HOUR";

        readonly IDelayedTask _task;
        private readonly NpgsqlDataSource _db;
        private readonly ILogger<DbMaintenanceTask> logger;

        bool _enableMaintenance = true;
        int _manualRun;
        DateTime NextTrigger
        {
            get
            {
                int nStartHour = 2;
                string hour = _phoneSystem.GetParameterValue(MaintenanceParamName);
                // TryParse writes zero into nStartHour on failure, so the default has to be set
                // again here.
                if (string.IsNullOrEmpty(hour) || !int.TryParse(hour, out nStartHour) || nStartHour > 23)
                {
                    nStartHour = 2;
                }

                // A negative hour turns maintenance off, but the start still uses hour 2, so the
                // task keeps waking weekly and rereads the parameter.
                _enableMaintenance = nStartHour >= 0;
                if(!_enableMaintenance)
                {
                    nStartHour = 2;
                }

                DateTime startTime = DateTime.Now;
                int daysToAdd = 0;
                // Counts days up to the coming Sunday. On a Wednesday (DayOfWeek 3), 4 days are
                // added; on a Sunday, none are.
                if (startTime.DayOfWeek != DayOfWeek.Sunday)
                    daysToAdd = 7 - (int)startTime.DayOfWeek;
                return new DateTime(startTime.Year, startTime.Month, startTime.Day, nStartHour, 0, 0).AddDays(daysToAdd);
            }
        }


        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
        {
            Parameter param = (Parameter)args.ConfObject;
            if (param.Name.Equals(MaintenanceParamName))
            {
                // A new hour takes effect at once: the wait is cancelled and a fresh delay is
                // computed.
                Refresh();
            }
            else if (param.Name.Equals("DBMAINTENANCE_START") && op != UpdateOperation.Delete && param.Value == "1")
            {
                // The request is reset first so the parameter acts as a one-shot trigger, and the
                // next "1" counts as a new request.
                _phoneSystem.SetParameter("DBMAINTENANCE_START", "0");
                if (_phoneSystem.GetParameterValue("DBMAINTENANCE_STATE") != "1" && Interlocked.CompareExchange(ref _manualRun, 1, 0) == 0)
                {
                    // The full run is started off the notification thread, so the handler returns
                    // at once.
                    Task.Run(() =>
                    {
                        try
                        {
                            DoDbMaintenance("VACUUM FULL FREEZE ANALYZE");
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _manualRun, 0);
                        }
                    });
                }
                else
                    logger.LogInformation("DB Maintenance is in progress already");
            }
        }
    }
}
