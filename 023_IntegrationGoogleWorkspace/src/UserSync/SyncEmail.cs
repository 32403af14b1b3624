/*
 * Copies the directory email onto the extension when it differs; an empty or null directory email
 * never clears an existing address.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.UserSync;

internal static class SyncEmail
{
    public static bool Sync(Extension extension, GoogleUser user)
    {
        var updated = false;
        if (!string.IsNullOrEmpty(user.Email)
            && extension.EmailAddress != user.Email)
        {
            extension.EmailAddress = user.Email;
            updated = true;
        }

        return updated;
    }
}
