/*
 * Synchronises directory users with phone-system extensions, either one user with its extension,
 * or a whole set of users against all extensions.
 */
using Graph.Access.Configuration;

using Integration.Microsoft365.Storing;
using SOLLAVEX.Configuration;
namespace Integration.Microsoft365.Synchronization;

public interface IUserSync
{
    Task<bool> SynchronizeUserAsync
    (
        ADUsersSyncConfiguration config,
        ExtensionContext context,
        Subscriptions subscriptions,
        AzureDirectoryUser user,
        Extension? extension,
        CancellationToken cancellationToken
    );

    Task SynchronizeUsersAsync
    (
        IDictionary<string, AzureDirectoryUser> users,
        Subscriptions subscriptions,
        ADUsersSyncConfiguration usersSyncConfiguration,
        IEnumerable<Extension> allExtensions,
        CancellationToken cancellationToken
    );
}
