/*
 * Queues calendar sync, removal and full replacement work per user.
 */
using Integration.Microsoft365.Storing;
namespace Integration.Microsoft365.Events;

public interface IMicrosoft365EventsStorage
{
    void SyncEvents(UserIdentity userIdentity, DateTimeOffset from);
    void CleanEvents(UserIdentity userIdentity);
    void ReplaceEvents(IDictionary<string, AzureDirectoryUser> usersToSynchronize, DateTimeOffset from);
}
