/*
 * Requests a sync for one user by writing a StatName statistics record named after the user and
 * tagged "google", which the consumer's change handler then turns into a sync.
 */
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.CalendarEvents;

internal sealed class GoogleCalendarSyncRequestProducer : IGoogleCalendarSyncRequestProducer
{
    private readonly IPhoneSystem phoneSystem;

    public GoogleCalendarSyncRequestProducer(IPhoneSystem phoneSystem)
    {
        this.phoneSystem = phoneSystem;

        phoneSystem.InitializeStatistics(GoogleCalendarSyncRequestConsumer.StatName);
    }

    public void Sync(string userId)
    {
        using var stat = phoneSystem.CreateStatistics(Integration.Google.Workspace.CalendarEvents.GoogleCalendarSyncRequestConsumer.StatName, userId);
        // Without this marker, the consumer drops the record.
        stat["hack"] = "google";
        stat.update();
    }
}
