using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Mail.Autofac;
using Autofac;
using Backend.Tests.Part058;
using BackupRestoreSchedule;
using BackupRestoreSchedule.Autofac;
using ExtensionUtils.Autofac;
using Graph.Access;
using Integration.Google.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Impl.Matchers;

namespace Backend.Tests.Part048;

/// <summary>
/// The host as 025 (torreLin) builds it for the backup and restore schedule: UsePhoneSystemHost
/// with the filesystem, mail and ExtensionUtils modules and BackupRestoreScheduleModule, Quartz's
/// hosted scheduler with IScheduler, and BackupRestoreScheduleService; running while the tests of
/// the schedule run (stopped after them, so that it leaves the parameters of other tests alone).
/// </summary>
public sealed class ScheduleHost : IDisposable
{
    private readonly IHost host;

    public ScheduleHost()
    {
        ExtensionUtilsHost.InstallSampleIni();
        TestEnvironment.ResetQuartzLogging();
        host = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "ScheduleTests", LogFilename = "ScheduleTests.log" }, builder =>
            {
                builder.RegisterModule<BackupRestoreScheduleModule>();
                builder.RegisterModule<FilesystemModule>();
                builder.RegisterModule<ExtensionUtilsModule>();
                builder.RegisterModule<IntegrationGoogleModule>();
                builder.RegisterModule<GraphAccessModule>();
                builder.RegisterModule<SollavexMailModule>();
            })
            .ConfigureServices(services =>
            {
                services.AddHttpClient3CX();
                services.AddGoogleAPISupport();
                services.AddMemoryCache();
                services.AddQuartz();
                services.AddQuartzHostedService();
                services.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>().GetScheduler().Result);
                services.AddHostedService<BackupRestoreScheduleService>();
            })
            .Build();
        host.StartAsync().Wait();
        TestEnvironment.ResetQuartzLogging();
    }

    public void Dispose()
    {
        host.StopAsync().Wait();
        host.Dispose();
    }

    public IScheduler Scheduler => host.Services.GetRequiredService<IScheduler>();

    public static readonly JobKey BackupJob = new("BackupJob", "BackupRestoreScheduleService");
    public static readonly JobKey RestoreJob = new("RestoreJob", "BackupRestoreScheduleService");

    /// <summary>Waits for the next run of the job to end (started by <paramref name="start"/>).</summary>
    public async Task RunAndWait(JobKey job, Func<Task> start)
    {
        var listener = new DoneListener();
        Scheduler.ListenerManager.AddJobListener(listener, KeyMatcher<JobKey>.KeyEquals(job));
        try
        {
            await start();
            await listener.Done.Task.WaitAsync(TimeSpan.FromMinutes(3));
        }
        finally
        {
            Scheduler.ListenerManager.RemoveJobListener(listener.Name);
        }
    }

    /// <summary>Runs the job now, as a scheduled run (trigger data) or an immediate one.</summary>
    public Task Run(JobKey job, bool scheduled) =>
        RunAndWait(job, () => Scheduler.TriggerJob(job, new JobDataMap { { "RestoreScheduled", scheduled } }));

    private sealed class DoneListener : IJobListener
    {
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string Name { get; } = "done-" + Guid.NewGuid().ToString("N");

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            Done.TrySetResult();
            return Task.CompletedTask;
        }
    }
}
