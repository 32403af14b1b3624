/*
 * Hosted service that receives resync signals from other processes through phone-system
 * statistics. It handles Updated and Inserted notifications for the StatName entity whose "hack"
 * field equals "m365". For each one it asks the events storage to sync the user named by the
 * statistics record. It subscribes in StartAsync and unsubscribes in StopAsync.
 */
using Integration.Microsoft365.Storing;

using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Events.Interproc;

public class EventSyncConsumer : IHostedService
{
    private readonly IMicrosoft365EventsStorage _calendarStorage;
    private readonly IPhoneSystem _phoneSystem;
    public const string StatName = "S_OFFICE365_CALENDAR";

    public EventSyncConsumer
    (
        IPhoneSystem phoneSystem,
        IMicrosoft365EventsStorage calendarStorage
    )
    {
        _phoneSystem = phoneSystem;
        _calendarStorage = calendarStorage;

        _phoneSystem.InitializeStatistics(StatName);
    }

    private void Root_Updated(object sender, NotificationEventArgs e)
    {
        if (e.EntityName != StatName)
        {
            return;
        }

        if (e.ConfObject is not Statistics statistics)
        {
            return;
        }
        if (statistics["hack"] != "m365")
        {
            return;
        }

        // Starting one hour back keeps events that began within the last hour in the fetched
        // window.
        var dateTimeOffset = DateTimeOffset.UtcNow.AddHours(-1);
        // The record name is passed as both UPN and Id, so the Id given to the directory lookup is
        // the UPN.
        _calendarStorage.SyncEvents(new UserIdentity(statistics.GetName(), statistics.GetName()), dateTimeOffset);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _phoneSystem.Updated += Root_Updated;
        _phoneSystem.Inserted += Root_Updated;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _phoneSystem.Updated -= Root_Updated;
        _phoneSystem.Inserted -= Root_Updated;
        return Task.CompletedTask;
    }
}
