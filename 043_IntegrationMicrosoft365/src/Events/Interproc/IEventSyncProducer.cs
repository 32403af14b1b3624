/*
 * Requests a calendar resync for one user, identified by UPN.
 */
namespace Integration.Microsoft365.Events.Interproc;

public interface IEventSyncProducer
{
    void SyncEvents(string upn);
}
