/*
 * Copies the first and last names onto the extension whenever either differs, null values
 * included, and reports whether anything changed.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.UserSync;

internal static class SyncNames
{
    public static bool Sync(Extension extension, GoogleUser user)
    {
        var updated = false;
        if (extension.FirstName != user.FirstName)
        {
            extension.FirstName = user.FirstName;
            updated = true;
        }

        if (extension.LastName != user.LastName)
        {
            extension.LastName = user.LastName;
            updated = true;
        }

        return updated;
    }
}
