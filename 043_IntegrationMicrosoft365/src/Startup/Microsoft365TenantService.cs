/*
 * Schedules per-company directory sync in multi-company mode only. On start it stores one durable
 * job, then gives each group with a tenant setting its own daily trigger, keyed by group ID and
 * carrying that ID as job data. Group update and delete notifications add, reschedule or remove
 * these triggers, with _groupIdToTenant showing whether a setting changed. Stopping unhooks the
 * handlers and deletes the job.
 */
using ExtensionUtils;
using Integration.Microsoft365.Startup;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Text.Json;
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Startup;


public class Microsoft365TenantService : IHostedService
{
    static readonly JobKey JobIdentity = new("Microsoft365TenantService");

    private IPhoneSystem phoneSystem;
    private ILogger<Microsoft365TenantService> logger;
    private IScheduler scheduler;
    readonly bool _isMulticompanyMode;

    /// <summary>
    /// Holds the last seen raw tenant string per scheduled group; groups without a usable tenant
    /// are kept out.
    /// </summary>
    Dictionary<int, string> _groupIdToTenant;

    public Microsoft365TenantService(IPhoneSystem phoneSystem, ILogger<Microsoft365TenantService> logger, IScheduler scheduler)
    {
        this.phoneSystem = phoneSystem;
        this.logger = logger;
        this.scheduler = scheduler;
        _isMulticompanyMode = phoneSystem.IsMultiCompanyMode();
        _groupIdToTenant = [];
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if(!_isMulticompanyMode)
        {
            logger.LogInformation("Tenanted MS 365 sync is not available in Single mode");
            return;
        }
        // The job is stored durably before any trigger points to it, so it remains even when no
        // group has a trigger.
        IJobDetail job = JobBuilder.Create<TenantSyncJob>()
            .WithIdentity(JobIdentity)
            .StoreDurably()
            .Build();
        await scheduler.AddJob(job, false, cancellationToken);

        // Schedule all groups 
        using var groups = phoneSystem.GetAll<Group>().GetDisposer();
        // Only groups with a non-empty setting are scheduled at start, and none of them run
        // immediately.
        _groupIdToTenant = groups
            .Where(gr => !String.IsNullOrEmpty(gr.GetTenantConfiguration()))
            .ToDictionary(gr => gr.ID, gr => gr.GetTenantConfiguration());
        foreach (var groupKeyValue in _groupIdToTenant)
        {
            await ReSynchronize(false, groupKeyValue.Key, groupKeyValue.Value, cancellationToken);
        }
        phoneSystem.Updated += PhoneSystem_Updated;
        phoneSystem.Deleted += PhoneSystem_Deleted;
    }

    void PhoneSystem_Deleted(object sender, NotificationEventArgs e)
    {
        // Unschedules only groups that were being tracked.
        if (e.ConfObject is Group group && _groupIdToTenant.Remove(group.ID))
        {
            StopSynchronize(group.ID).Wait();
        }
    }

    void PhoneSystem_Updated(object sender, NotificationEventArgs e)
    {
        if (e.ConfObject is Group group)
        {
            var tenant = group.GetTenantConfiguration();
            // A new or changed setting reschedules and runs the sync at once; an untracked group
            // without a tenant also passes, but ReSynchronize then only unschedules it.
            if (!_groupIdToTenant.TryGetValue(group.ID, out string? oldTenant) || oldTenant != tenant)
            {
                ReSynchronize(true, group.ID, tenant).Wait();
            }
        }
    }

    static Microsoft365TenantConfiguration Read(string tenant)
    {
        // Empty input, invalid JSON or a JSON null all give an empty configuration, which callers
        // treat as no tenant.
        if (string.IsNullOrEmpty(tenant))
        {
            return new Microsoft365TenantConfiguration();
        }
        try
        {
            return JsonSerializer.Deserialize<Microsoft365TenantConfiguration>(tenant)
                ?? new Microsoft365TenantConfiguration();
        }
        catch
        {
            return new Microsoft365TenantConfiguration();
        }
    }

    private async Task ReSynchronize(bool startNow, int groupId, string tenant, CancellationToken cancellationToken = default)
    {
        // A setting without a Tenant value stops the group's sync instead of scheduling it.
        if (string.IsNullOrEmpty(Read(tenant).Tenant))
        {
            _groupIdToTenant.Remove(groupId);
            await StopSynchronize(groupId, cancellationToken);
            return;
        }
        // A random minute of the day, from 0 to 1439, spreads the groups over the day; 725 gives a
        // start at 12:05.
        int randomFireTime =
        Random.Shared.Next(24 * 60);
        _groupIdToTenant[groupId] = tenant;

        ITrigger trigger = TriggerBuilder.Create()
            .ForJob(JobIdentity)
            .WithIdentity(groupId.ToString(), "Microsoft365TenantService")
            .WithDailyTimeIntervalSchedule(s =>
            {
                // Fires once a day at that time, and a missed fire is skipped rather than run
                // late.
                s.OnEveryDay()
                    .StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(randomFireTime / 60, randomFireTime % 60))
                    .EndingDailyAfterCount(1)
                    .WithMisfireHandlingInstructionDoNothing();
            })
            .UsingJobData("GroupId", groupId)
            .Build();
        // A group that already has a trigger gets the new one in its place.
        await StopSynchronize(groupId, cancellationToken);
        await scheduler.ScheduleJob(trigger, cancellationToken);
        if (startNow)
        {
            // Runs the job once now with the group ID as job data, on top of the daily trigger.
            await scheduler.TriggerJob(JobIdentity, new JobDataMap(1)
                {
                    { "GroupId", groupId }
                },
                cancellationToken);
        }
    }

    async Task StopSynchronize(int groupId, CancellationToken cancellationToken = default)
    {
        // Uses the same name and group as the trigger built in ReSynchronize, so it finds that
        // trigger.
        TriggerKey triggerKey = new(groupId.ToString(), "Microsoft365TenantService");
        await scheduler.UnscheduleJob(triggerKey, cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_isMulticompanyMode)
        {
            return;
        }
        phoneSystem.Updated -= PhoneSystem_Updated;
        phoneSystem.Deleted -= PhoneSystem_Deleted;
        await scheduler.DeleteJob(JobIdentity, cancellationToken);
    }
}
