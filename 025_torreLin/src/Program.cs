/*
 * Builds and runs the generic host for the phone-system background service. UsePhoneSystemHost
 * receives the Windows service name, the log file name and a callback that adds Autofac modules to
 * the container. ConfigureServices then sets up Quartz with seven recurring maintenance jobs, a
 * shared scheduler singleton, data protection, caching, a named HTTP client and a long list of
 * hosted workers. Build joins both sets of registrations into one provider, and RunAsync starts
 * everything and waits until the process is told to stop.
 */
using _BRIVOLIA.Extension.Hosting;
using Autofac;
using BackupRestoreSchedule;
using BackupRestoreSchedule.Autofac;
using CallHistoryReceiver.Autofac;
using ExtensionUtils.Autofac;
using Integration.Crm.Autofac;
using Integration.Crm.Engine;
using Integration.Exchange;
using Integration.Exchange.Autofac;
using Integration.Google.Autofac;
using Integration.Google.Workspace;
using Integration.Google.Workspace.Autofac;
using Integration.Google.Workspace.CalendarEvents;
using Integration.Microsoft365;
using Integration.Microsoft365.Autofac;
using Integration.Microsoft365.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.UserData.Autofac;
using _torreLin;
using _torreLin.Autofac;
using _torreLin.ERP;
using _torreLin.OtherTasks;
using _torreLin.Phonebook;
using _torreLin.Push;
using _torreLin.Recordings;
using _torreLin.RED;
using _torreLin.ScheduledReports;
using _torreLin.TaskScheduler;
using _torreLin.VoicemailBoxes;
using _torreLin.Webmeeting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.Speech.Autofac;
using _BRIVOLIA.SBC.Autofac;
using _BRIVOLIA.Push.Autofac;
using Forge.OpenAI.Interfaces.Infrastructure;
using Graph.Access;
using SOLLAVEX.Configuration.Templates.Autofac;
using _BRIVOLIA.Reports.Autofac;

namespace _torreLin;

/// <summary>
/// Holds only the entry point, so there is no state beyond the host built inside Main.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Builds the host in a single chain and then awaits it, so the process lives exactly as long
    /// as the host runs.
    /// </summary>
    private static async Task Main(string[] args)
    {
        var builder = Host.CreateDefaultBuilder(args)
            .UsePhoneSystemHost(new HostingOptions
            {
                WindowsServiceName = "torreLin01",
                LogFilename = "torreLin.log"
            }, builder =>
            {
                // When two Autofac modules register the same service, the one registered later
                // becomes the default, so reordering these lines can change which implementation a
                // consumer receives.
                builder.RegisterModule<PushModule>();
                builder.RegisterModule<BackupRestoreScheduleModule>();
                builder.RegisterModule<FilesystemModule>();
                builder.RegisterModule<SollavexRecordingsModule>();
                builder.RegisterModule<TemplateModule>();
                builder.RegisterModule<SystemServiceIntegrationModule>();
                builder.RegisterModule<ExtensionUtilsModule>();
                builder.RegisterModule<AuditModule>();
                builder.RegisterModule<UserDataModule>();
                builder.RegisterModule<SbcModule>();
                builder.RegisterModule<CallHistoryReceiverModule>();
                builder.RegisterModule<CrmIntegrationModule>();
                builder.RegisterModule<IntegrationCrmEngineModule>();
                builder.RegisterModule<IntegrationGoogleModule>();
                builder.RegisterModule<SpeechModule>();
                builder.RegisterModule<ExchangeIntegrationModule>();
                builder.RegisterModule<GraphAccessModule>();
                builder.RegisterModule<SollavexMailModule>();
                builder.RegisterModule<Microsoft365IntegrationModule>();
                builder.RegisterModule<GoogleWorkspaceIntegrationModule>();
                builder.RegisterModule<ReportsModule>();
            })
            .ConfigureServices((hostContext, services) =>
        {
            // First runs are staggered by start delay, not by code order: the jobs start at 5, 10,
            // 15, 17, 13 and 16 seconds and at 1 minute after the triggers are built. FireNow
            // misfire handling runs a late trigger at once instead of skipping it.
            services.AddQuartz(quartz =>
            {
                //Additional jobs can be under if conditions (by increasing seconds)
                quartz.ScheduleJob<HdCapacityChecker>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddSeconds(5))
                    .WithSimpleSchedule(sched => sched
                        .WithIntervalInMinutes(30)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow()));

                // Runs once a day. The first run comes 10 seconds in, the next about 24 hours and
                // 10 seconds after the trigger was built.
                quartz.ScheduleJob<UpdateUserAgents>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddSeconds(10))
                    .WithSimpleSchedule(sched => sched
                        .WithIntervalInHours(24)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow()));

                // Runs daily. Its 15-second start places it after the blacklist job, even though
                // it is written first.
                quartz.ScheduleJob<CloseChatTask>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddSeconds(15))
                    .WithSimpleSchedule(sched => sched
                        .WithIntervalInHours(24)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow()));

                // This is the only job on a 6-hour cycle, so it runs four times a day. With a
                // 17-second start, its runs fall near 0:00:17, 6:00:17, 12:00:17 and so on,
                // measured from when the trigger was built.
                quartz.ScheduleJob<RemoveOldPnpsJob>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddSeconds(17))
                    .WithSimpleSchedule(sched => sched
                        .WithIntervalInHours(6)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow()));

                // Has a 13-second start, which makes it the third job to run even though it is
                // scheduled fifth.
                quartz.ScheduleJob<RemoveOldBlacklistJob>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddSeconds(13))
                    .WithSimpleSchedule(
                        sched => sched
                            .WithIntervalInHours(24)
                            .RepeatForever()
                            .WithMisfireHandlingInstructionFireNow()));

                // This is the only job whose start delay is given in minutes, so it fires last,
                // one minute in, and then daily.
                quartz.ScheduleJob<EventLogsCleanup>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddMinutes(1))
                    .WithSimpleSchedule(sched => sched
                        .WithIntervalInHours(24)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow()));

                // Fires 16 seconds in, between the chat job at 15 and the PNP job at 17, and then
                // every 24 hours.
                quartz.ScheduleJob<AuditLogPurgeService>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddSeconds(16))
                    .WithSimpleSchedule(sched => sched
                        .WithIntervalInHours(24)
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow()));
            });

            // Without this hosted service the jobs above would be registered but never started,
            // because nothing would start the Quartz scheduler.
            services.AddQuartzHostedService();

            // Lets classes take IScheduler directly. The blocking .Result runs only on the first
            // resolve, because the instance is a singleton.
            services.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>()
                .GetScheduler()
                .Result);

            // Sets up data protection for the whole container, with its application name applied
            // through the SetAdminApplicationName extension.
            services.AddDataProtection().SetAdminApplicationName();

            services.AddMemoryCache();
            services.AddReports();
            services.AddUserData();
            // the Google HTTP client factory the Google mail sender, storage and integrations are made with
            services.AddGoogleAPISupport();
            // Registers a typed client for IApiHttpService whose HttpClient is built from the
            // named configuration "Forge.OpenAI".
            services.AddHttpClient<IApiHttpService>("Forge.OpenAI");
            // Hosted services start one after another in the order they are registered here and
            // stop in reverse order. A slow StartAsync in one worker therefore delays every worker
            // listed after it.
            services.AddHostedService<RemoteArchiveSchedulerService>();
            services.AddHostedService<ScheduleListenerService>();
            services.AddHostedService<ConfigAdjuster>();
            services.AddHostedService<PBExtensionMonitor>();
            services.AddHostedService<LicenseChecks>();
            services.AddHostedService<BoxesMonitorService>();
            services.AddHostedService<SollavexTasksController>();
            services.AddHostedService<PhoneService>();
            services.AddHostedService<PublicIpUpdater>();
            services.AddHostedService<ErrorEventNotifier>();
            services.AddHostedService<McuListIpUpdater>();
            services.AddHostedService<LogBackups>();
            services.AddHostedService<DbMaintenanceTask>();
            services.AddHostedService<GsConfigUpdater>();
            services.AddHostedService<WebMeetingScheduler>();
            services.AddHostedService<FaxProcessor>();
            services.AddHostedService<WmReportsSender>();
            services.AddHostedService<RecordingProcessor>();
            services.AddHostedService<RecordingEmailService>();
            services.AddHostedService<RecordingsQuotaChecker>();
            services.AddHostedService<VoicemailQuotaChecker>();
            services.AddHostedService<ChatFilesArchiving>();
            services.AddHostedService<SecurityUpdates>();
            services.AddHostedService<ErpStatisticsService>();
            services.AddHostedService<DailyCallsService>();
            services.AddHostedService<SplitDnsModeService>();
            services.AddHostedService<WelcomeEmailSender>();
            services.AddHostedService<DnCleanup>();
            services.AddHostedService<MissedCalls>();
            services.AddHostedService<PushCalls>();
            services.AddHostedService<SbcChecker>();
            services.AddHostedService<ExtensionScheduler>();
            services.AddHostedService<BackupRestoreScheduleService>();
            // Sits among the hosted-service registrations. If it adds workers of its own, they
            // start between BackupRestoreScheduleService and ExchangeConnectorService.
            services.AddCrmIntegration();
            services.AddHostedService<ExchangeConnectorService>();
            services.AddHostedService<Microsoft365IntegrationService>();
            services.AddHostedService<Microsoft365UserWatcherService>();
            services.AddHostedService<Microsoft365TenantService>();
            // Written with its full namespace because that namespace is not among the using
            // directives above.
            services.AddHostedService<Integration.Microsoft365.Events.Interproc.EventSyncConsumer>();
            services.AddHostedService<GoogleWorkspaceIntegrationService>();
            services.AddHostedService<GoogleWorkspaceUserWatcherService>();
            services.AddHostedService<GoogleCalendarSyncRequestConsumer>();
            services.AddHostedService<ScheduledReportsService>();
            services.AddHostedService<HotDeskingManager>();
        }).Build();

        // Starts the Quartz hosted service and all other workers, then completes only after
        // shutdown has stopped them.
        await builder.RunAsync();
    }
}
