/*
 * Reads users, contacts, calendar events and user photos from the directory.
 */
using Integration.Microsoft365.Storing;
using Microsoft.Graph.Models;
namespace Integration.Microsoft365;

public interface IMicrosoft365DirectoryReader
{
    Task<HashSet<string>> GetAzureUserIds(CancellationToken token);
    Task<AzureDirectoryUsers> GetAzureDirectoryUsersAsync(CancellationToken token);
    Task<List<Contact>> GetContactsAsync(string upn, CancellationToken token);
    Task<Contact> GetContactAsync(string upn, string id, CancellationToken token);
    Task<User> GetUserAsync(string upn, CancellationToken token);
    /// <summary>
    /// Events are handed one at a time to the callback rather than returned.
    /// Microsoft365EventsStorage builds its trigger list inside that callback.
    /// </summary>
    public Task GetEventsAsync(string upn, DateTimeOffset fromTime, DateTimeOffset toTime, Action<Event> callback, CancellationToken token);
    Task<ImageUpdateResult> GetAndSaveUserPhotoAsync(string id, string photoName, string path);
}
