/*
 * Picks the extension belonging to a Google user: first the one whose stored identity property
 * equals the user's id, otherwise one with no identity yet whose email matches, ignoring case.
 */
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace;

internal sealed class ExtensionMatcher
{
    public static Extension? Match(GoogleUser user, IEnumerable<Extension> allExtensions)
    {
        var ext = allExtensions.FirstOrDefault(x => x.GetPropertyValue(GoogleWorkspaceUtils.GoogleWorkspaceIdentity) == user.Id);

        if (ext is not null) return ext;

        ext = allExtensions
            .Where(x => string.IsNullOrWhiteSpace(x.GetPropertyValue(GoogleWorkspaceUtils.GoogleWorkspaceIdentity)))
            .FirstOrDefault(x => string.Equals(x.EmailAddress, user.Email, StringComparison.OrdinalIgnoreCase));

        return ext;
    }
}
