/*
 * Keeps a single durable Quartz job scheduled to maintain the presence subscription, or
 * unschedules it when sync is off. StartAsync registers the job, subscribes to configuration,
 * user-lookup and authorization change events, and schedules it once. Every later change calls
 * ScheduleNext again. That replaces the trigger, along with the configuration it carries, so the
 * job runs with current settings 3 seconds later and then every SubscriptionLeaseTime.
 */
using _BRIVOLIA.Integration.Presence;
using Graph.Access.Configuration;
using Microsoft.Extensions.Hosting;
using Quartz;

namespace _BRIVOLIA.Integration.Presence;

class Microsoft365PresenceService(
    IScheduler scheduler,
    IMicrosoft365Presence microsoft365Presence,
    TimeProvider timeProvider,
    IMicrosoft365ConfigurationRepository repository,
    IPresenceUsersLookup extensionByAzureLookup) : IHostedService
{
    static readonly TimeSpan JobIdleTime = TimeSpan.FromSeconds(3);
    static readonly JobKey JobIdentity = new("Microsoft365PresenceService");
    static readonly TriggerKey TriggerKey = new("Microsoft365PresenceService");
    
    readonly IScheduler scheduler = scheduler;
    readonly IMicrosoft365Presence microsoft365Presence = microsoft365Presence;
    readonly TimeProvider timeProvider = timeProvider;
    readonly IMicrosoft365ConfigurationRepository repository = repository;
    readonly IPresenceUsersLookup extensionByAzureLookup = extensionByAzureLookup;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var job = JobBuilder
            .Create<Microsoft365PresenceSubscribeJob>()
            .WithIdentity(JobIdentity)
            .StoreDurably()
            .Build();

        // StoreDurably keeps the job registered while it has no trigger, so UnscheduleJob below
        // leaves it in place for a later ScheduleNext.
        await scheduler.AddJob(job, false, cancellationToken);

        repository.Updated += Repository_Updated;
        extensionByAzureLookup.Updated += ExtensionByAzureLookup_Updated;
        microsoft365Presence.Updated += Microsoft365Presence_Updated;

        await ScheduleNext(repository.ReadConfig(), cancellationToken);
    }

    async Task ScheduleNext(Microsoft365Configuration config, CancellationToken cancellationToken)
    {
        var presence = config.Public.ADUsers;
        if (presence.IsEnabled && presence.SyncEvents)
        {
            var trigger = TriggerBuilder.Create()
                .UsingJobData(new JobDataMap { { Microsoft365PresenceSubscribeJob.JobDataConfig, config } })
                .ForJob(JobIdentity)
                .WithIdentity(TriggerKey)
                .StartAt(timeProvider.GetUtcNow().Add(JobIdleTime))
                .WithSimpleSchedule(builder =>
                {
                    builder
                        .WithInterval(Microsoft365PresenceSubscribeJob.SubscriptionLeaseTime)
                        .RepeatForever();

                })
                .Build();

            // RescheduleJob returns null when no trigger with this key exists yet, and then the
            // trigger is scheduled fresh.
            var next = await scheduler.RescheduleJob(TriggerKey, trigger, cancellationToken);
            if (next is null)
                await scheduler.ScheduleJob(trigger, cancellationToken);
        }
        else
            await scheduler.UnscheduleJob(TriggerKey, cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        repository.Updated -= Repository_Updated;
        extensionByAzureLookup.Updated -= ExtensionByAzureLookup_Updated;
        microsoft365Presence.Updated -= Microsoft365Presence_Updated;

        // Deleting the job also removes its trigger.
        await scheduler.DeleteJob(JobIdentity, cancellationToken);
    }

    /// <summary>
    /// The events have synchronous signatures, so each handler blocks until scheduling completes.
    /// Repository_Updated uses the configuration carried in the event instead of reading it again.
    /// </summary>
    void Microsoft365Presence_Updated(object? sender, EventArgs e) => ScheduleNext(repository.ReadConfig(), CancellationToken.None).Wait();
    void ExtensionByAzureLookup_Updated(object? sender, EventArgs e) => ScheduleNext(repository.ReadConfig(), CancellationToken.None).Wait();
    void Repository_Updated(object? sender, Microsoft365ConfigurationEventArgs e) => ScheduleNext(e.Configuration, CancellationToken.None).Wait();
}
