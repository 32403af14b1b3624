/*
 * Reads and writes per-extension settings kept as named properties: welcome email, single sign-on,
 * two-factor flags, provisioning links and contact images. It also finds an extension's primary,
 * company and managed groups from its group memberships, and uses the primary group's time zone to
 * give local time. Flags that are off by default are switched off by deleting the property rather
 * than storing false, so the parameter default applies.
 */
using System;
using System.IO;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class ExtensionExtensions
{
    public const string HotdeskingExtPrefix = "HD";

    private static readonly GenericUtilsNet.BoolParameterObj Enable2FA = new("ENABLE_2FA", "Enable 2-factor authentication", false);
    private static readonly GenericUtilsNet.BoolParameterObj Require2FA = new("REQUIRE_2FA", "Require 2-factor authentication", false);

    public static readonly GenericUtilsNet.BoolParameterObj GoogleDisableSSO = new("GOOGLE_DISABLE_SSO", "Disable Google SSO", false);

    public static readonly GenericUtilsNet.BoolParameterObj ExtensionAllowLanOnly = new("ALLOW_LAN_ONLY",
        "Blocks an extension from being registered outside the network",
        false);

    /// <summary>
    /// Returns true only when the property had to be changed to "1"; a second call returns false.
    /// </summary>
    public static bool SetRequiredWelcomeEmail(this Extension ext)
    {
        if (ext.GetPropertyValue("REQUEST_WELCOME_EMAIL") != "1")
        {
            ext.SetProperty("REQUEST_WELCOME_EMAIL", "1");
            return true;
        }
        return false;
    }

    public static bool IsGoogleSSOEnabled(this Extension dn)
    {
        return !dn.GetProperty(GoogleDisableSSO);
    }

    /// <summary>
    /// The setting is stored inverted: disabling writes the disable flag, and enabling deletes it
    /// so that the default of false means enabled.
    /// </summary>
    public static void SetGoogleSSOEnabled(this Extension dn, bool value)
    {
        if (!value)
        {
            dn.SetProperty(GoogleDisableSSO, true);
        }
        else
        {
            dn.DeleteProperty(GoogleDisableSSO);
        }
    }

    public static bool Is2FAEnabled(this Extension extension) => extension.GetProperty(Enable2FA);

    public static bool Is2FARequired(this Extension extension) => extension.GetProperty(Require2FA);

    /// <summary>
    /// Turning the flag off deletes the property instead of writing false, so Is2FAEnabled then
    /// reads the parameter default, false. Set2FARequired works the same way.
    /// </summary>
    public static void Set2FAEnabled(this Extension extension, bool value)
    {
        if (value)
        {
            extension.SetProperty(Enable2FA, true);
        }
        else
        {
            extension.DeleteProperty(Enable2FA);
        }
    }
    public static void Set2FARequired(this Extension extension, bool value)
    {
        if (value)
        {
            extension.SetProperty(Require2FA, true);
        }
        else
        {
            extension.DeleteProperty(Require2FA);
        }
    }
    
    /// <summary>
    /// This is an ordinal, case-sensitive prefix test, so "hd100" is not a hot-desking number; any
    /// DN that is not an Extension gives false.
    /// </summary>
    public static bool IsHotdesking(this DN ext) => ext is Extension && ext.Number.StartsWith(HotdeskingExtPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Gives null when the extension has no provisioning file property. Otherwise, with folder
    /// "abc" and short id "xyz", the result is "/p/abc/xyz".
    /// </summary>
    public static string GetShortProvisioningLink(this Extension ext)
    {
        string shortProvId = ext.GetShortProvId();
        if (string.IsNullOrEmpty(shortProvId))
        {
            return null;
        }
        string value = PhoneSystem.Root.GetParameterValue("PROVISIONING_FOLDER");
        return $"/p/{value}/{shortProvId}";
    }

    /// <summary>
    /// Absolute http or https addresses, in any letter case, pass through unchanged. A bare file
    /// name such as "me.png" becomes "/user_images/me.png", and null or empty gives an empty
    /// string.
    /// </summary>
    private static string BuildLink(string picture)
    {
        if (picture?.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true ||
            picture?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true)
        {
            return picture;
        }

        return !string.IsNullOrEmpty(picture) ? Path.Combine("/user_images/" + picture) : "";
    }

    public static string GetContactImage(this DN ext) => BuildLink(ext.ContactImage);
    public static string GetContactImage(this PhoneBookEntry pb) => BuildLink(pb.ContactImage);

    /// <summary>
    /// A null entry gives an empty string. Without a first name only the last name is returned;
    /// otherwise the first and last names are joined by a space.
    /// </summary>
    public static string GetContactName(this PhoneBookEntry pbentry)
    {
        if (pbentry is null)
        {
            return "";
        }
        var firstName = pbentry.FirstName;
        var lastName = pbentry.LastName;

        return string.IsNullOrEmpty(firstName) ?
            lastName :
            $"{firstName} {lastName}";
    }

    public static string GetPrimaryGroupNumber(this IPhoneSystem ps, string dnNumber)
    {
        if (string.IsNullOrEmpty(dnNumber))
        {
            return null;
        }

        // The DN is disposed when the method returns, after its primary group number has been
        // read. The result is null when the number is empty, no DN matches or there is no primary
        // membership.
        using var dn = ps.GetDNByNumber(dnNumber);
        return dn
          ?.GetPrimaryGroup()
          ?.Number;
    }

    public static Group GetPrimaryGroup(this DN dn)
    {
        return dn.GetPrimaryGroupMember()
          ?.Group;
    }

    /// <summary>
    /// Gives the first membership flagged primary, or null when none is.
    /// </summary>
    public static GroupMember GetPrimaryGroupMember(this DN dn)
    {
        return dn.GroupMembership
          .FirstOrDefault(x => x.IsPrimary);
    }

    // DateTime.Now gives incorrect time. We need to derive the extension's timezone from its group
    // then return this.  If we can't find the group, we give the server's time.
    public static DateTime GetLocalTime(this DN dn)
    {
        var utcNow = DateTime.UtcNow;
        return TimeZoneInfo.ConvertTimeFromUtc( utcNow, dn.GetPrimaryGroup()?.GetTimeZoneInfo() ?? TimeZoneInfo.Local);
    }

    public static bool IsHiddenDn(this DN dn) => dn.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") == "1";

    /// <summary>
    /// Hidden memberships never count. Otherwise the member's role name must exactly match one of
    /// the six listed owner, admin, manager or receptionist roles.
    /// </summary>
    public static bool IsManagedMember(this GroupMember groupMember, IPhoneSystem phoneSystem)
    {
        if (groupMember.IsHidden())
        {
            return false;
        }

        string rolename = phoneSystem.GetRights(groupMember).rolename;
        return rolename.Equals("system_owners") || rolename.Equals("system_admins") || rolename.Equals("group_owners") || rolename.Equals("group_admins") || rolename.Equals("managers") || rolename.Equals("receptionists");
    }

    /// <summary>
    /// Counts only visible memberships; zero visible memberships also gives null, not just more
    /// than one.
    /// </summary>
    public static Group GetMyCompanyGroup(this DN extension)
    {
        var availableGroups = extension.GroupMembership.Where(member => !member.IsHidden()).ToArray();

        // if there's more than 1, I assume that's a mistake and return null.
        return availableGroups.Length == 1 ? availableGroups[0].Group : null;
    }

    /// <summary>
    /// Applies the same one-match rule as GetMyCompanyGroup, but counts the memberships that pass
    /// IsManagedMember.
    /// </summary>
    public static Group GetMyManagedGroup(this DN extension, IPhoneSystem phoneSystem)
    {
        var availableGroups = extension.GroupMembership.Where(member => member.IsManagedMember(phoneSystem)).ToArray();

        // if there's more than 1, I assume that's a mistake and return null.
        return availableGroups.Length == 1 ? availableGroups[0].Group : null;
    }
}
