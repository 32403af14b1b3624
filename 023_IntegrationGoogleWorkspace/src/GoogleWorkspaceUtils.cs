/*
 * Shared helpers: the property names that mark synced extensions, a merge of Google account state
 * into an extension, the externally reachable notifications URI, and a check that a customer id is
 * set.
 */
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace;

public static class GoogleWorkspaceUtils
{
    public const string GoogleWorkspaceMark = "GW_USER";
    public const string GoogleWorkspaceIdentity = "GW_CLIENT_ID";

    /// <summary>
    /// Enabled state and the mark are set whenever they differ, but GW_CLIENT_ID is written only
    /// when empty, so an existing link is kept. Returns true if anything changed.
    /// </summary>
    public static bool UpdateExtension(Extension dest, GoogleUser user)
    {
        var updated = false;

        if (dest.Enabled != user.AccountEnabled)
        {
            dest.Enabled = user.AccountEnabled;
            updated = true;
        }

        if (dest.GetPropertyValue(GoogleWorkspaceMark) != "1")
        {
            dest.SetProperty(GoogleWorkspaceMark, "1");
            updated = true;
        }

        if (string.IsNullOrWhiteSpace(dest.GetPropertyValue(GoogleWorkspaceIdentity)))
        {
            dest.SetProperty(GoogleWorkspaceIdentity, user.Id);
            updated = true;
        }

        return updated;
    }

    public static string GetNotificationsUri(IPhoneSystem phoneSystem, string path = "")
    {
        // The base comes from WEB_ROOT_EXT_SEC. A numeric ALTERNATE_HTTPS_EXT_PORT overrides the
        // port, and path replaces any path in the base.
        var uriBuilder = new UriBuilder(phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC"));

        if (int.TryParse(phoneSystem.GetParameterValue("ALTERNATE_HTTPS_EXT_PORT"), out var port))
            uriBuilder.Port = port;

        uriBuilder.Path = path;
        return uriBuilder.ToString();
    }

    public static bool IsConfigured(GoogleConfiguration config) =>
        !string.IsNullOrWhiteSpace(config.CustomerId);
}
