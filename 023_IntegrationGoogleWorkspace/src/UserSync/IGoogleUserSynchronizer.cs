using Integration.Google.Configuration;
using Extension = SOLLAVEX.Configuration.Extension;

namespace Integration.Google.Workspace.UserSync;

/// <summary>
/// Represents a user synchronizer.
/// </summary>
public interface IGoogleUserSynchronizer
{
    /// <summary>
    /// Syncs a user with the extension.
    /// </summary>
    /// <param name="config">The user sync configuration.</param>
    /// <param name="user">The Google Workspace user.</param>
    /// <param name="extension">The extension.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The sync result.</returns>
    Task<bool> SyncUserAsync(UserSyncConfiguration config, GoogleUser user, Extension extension, CancellationToken cancellationToken);

    /// <summary>
    /// Syncs the workspace users.
    /// </summary>
    /// <param name="config">The user sync configuration.</param>
    /// <param name="token">The cancellation token.</param>
    Task SyncWorkspaceAsync(UserSyncConfiguration config, CancellationToken token);
}
