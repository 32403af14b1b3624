/*
 * Writes the user's phone as the extension's mobile number, with characters matched by the
 * invalid-phone pattern removed. A null phone becomes empty and clears the stored number.
 */
using GenericUtilsNet;
using Google.Apis.Admin.Directory.directory_v1.Data;
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.UserSync;

internal static class SyncPhones
{
    public static bool Sync(Extension extension, GoogleUser user)
    {
        var updated = false;
        var phone = GenericValidators.InvalidPhoneNumberChars().Replace(user.Phone ?? string.Empty, string.Empty);
        if (extension.GetMobileNumber() != phone)
        {
            extension.SetMobileNumber(phone);
            updated = true;
        }

        return updated;
    }
}
