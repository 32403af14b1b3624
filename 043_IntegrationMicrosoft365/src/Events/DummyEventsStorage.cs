/*
 * Event storage where every operation is a no-op: nothing is cleaned, replaced or synced.
 */
using Integration.Microsoft365.Storing;

namespace Integration.Microsoft365.Events;

internal class DummyEventsStorage : IMicrosoft365EventsStorage
{
    public void CleanEvents(UserIdentity userIdentity)
    {
    }

    public void ReplaceEvents(IDictionary<string, AzureDirectoryUser> usersToSynchronize, DateTimeOffset from)
    {
    }

    public void SyncEvents(UserIdentity userIdentity, DateTimeOffset from)
    {
    }
}
