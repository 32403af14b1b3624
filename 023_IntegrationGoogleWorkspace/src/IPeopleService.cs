using Google.Apis.PeopleService.v1.Data;

namespace Integration.Google.Workspace;

/// <summary>
/// Represents a People service adapter.
/// </summary>
public interface IPeopleService
{
    /// <summary>
    /// Gets the user's contacts.
    /// </summary>
    /// <param name="userEmail">User's email.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A collection of the contacts.</returns>
    IAsyncEnumerable<Person> GetContactsAsync(string userEmail, CancellationToken cancellationToken);
}
