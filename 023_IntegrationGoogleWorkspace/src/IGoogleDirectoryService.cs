using System.Text.Json;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Requests;
using GenericUtilsNet;
using Extension = SOLLAVEX.Configuration.Extension;

namespace Integration.Google.Workspace;

/// <summary>
/// Represents a Google Directory service adapter.
/// </summary>
public interface IGoogleDirectoryService
{
    /// <summary>
    /// Gets Google Workspace users.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A collection of users.</returns>
    IAsyncEnumerable<GoogleUser> GetUsersAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets the Workspace user.
    /// </summary>
    /// <param name="clientId">The user client ID.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The Google Workspace user.</returns>
    Task<GoogleUser> GetUserByUserIdAsync (string clientId, CancellationToken cancellationToken);

    /// <summary>
    /// Gets Google user details by email.
    /// </summary>
    /// <param name="email">User's email.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A user instance.</returns>
    Task<GoogleUser> GetUserByEmailAsync(string email, CancellationToken cancellationToken);

    /// <summary>
    /// Gets verified user emails.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A collection of user emails.</returns>
    IAsyncEnumerable<string> GetEmailsAsync(CancellationToken cancellationToken);
}
