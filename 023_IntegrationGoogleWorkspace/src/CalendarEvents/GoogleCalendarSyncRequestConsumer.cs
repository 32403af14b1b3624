/*
 * Turns phone-system statistics records into calendar sync calls. While the host runs, it listens
 * for inserted and updated records. When a record belongs to the StatName statistic and carries
 * the "google" marker, it asks the sync service to update the user named by that record. The
 * producer writes these records, and both sides initialize the statistic before using it.
 */
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.CalendarEvents;

public class GoogleCalendarSyncRequestConsumer : IHostedService
{
    public const string StatName = "S_OFFICE365_CALENDAR";

    private readonly IGoogleCalendarSyncService syncService;
    private readonly IPhoneSystem phoneSystem;

    public GoogleCalendarSyncRequestConsumer(IGoogleCalendarSyncService syncService, IPhoneSystem phoneSystem)
    {
        this.syncService = syncService;
        this.phoneSystem = phoneSystem;

        phoneSystem.InitializeStatistics(StatName);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing only in StartAsync and unsubscribing in StopAsync means no sync runs before
        // the host starts or after it stops.
        phoneSystem.Updated += OnChanged;
        phoneSystem.Inserted += OnChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        phoneSystem.Inserted -= OnChanged;
        phoneSystem.Updated -= OnChanged;
        return Task.CompletedTask;
    }

    private void OnChanged(object sender, NotificationEventArgs e)
    {
        if (e.EntityName != StatName) { return; }
        if (e.ConfObject is not Statistics stat) { return; }
        // Other writers can share this statistic, so records without the marker are ignored.
        if (stat["hack"] != "google") { return; }

        syncService.Update(stat.GetName());
    }
}
