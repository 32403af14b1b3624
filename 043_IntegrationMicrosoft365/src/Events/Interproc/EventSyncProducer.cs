/*
 * Signals a resync for one user by writing a StatName statistics record named after the lowercased
 * UPN with "hack" set to "m365". EventSyncConsumer reacts to that record.
 */
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Events.Interproc;

internal class EventSyncProducer : IEventSyncProducer
{
    private readonly IPhoneSystem _phoneSystem;

    public EventSyncProducer(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
        _phoneSystem.InitializeStatistics(EventSyncConsumer.StatName);
    }

    public void SyncEvents(string upn)
    {
        using var writing = _phoneSystem.CreateStatistics(EventSyncConsumer.StatName, upn.ToLowerInvariant());
        writing["hack"] = "m365";
        writing.update();
    }
}
