/*
 * Gives each extension lowercase, unique friendly names for web meetings and click-to-talk, stored
 * as DN properties. Uniqueness is checked against sets of names already in use. The sets built
 * here ignore case, and callers may pass the same sets across many extensions, since each name
 * handed out is added to them. The web meeting name is chosen first and offered as the suggestion
 * for click-to-talk, so the two names usually match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class FriendlyNameGenerator
{
    public const int MaxLength = 20;

    public static readonly string DefaultFriendlyNamePrefix = "3cxtalk";
    public static readonly string Click2TalkPropertyName = "C2CID";
    public static readonly string WebmeetingPropertyName = "WM_FRIENDLYNAME";


    /// <summary>
    /// Returns false only when both names are already set; otherwise the missing ones are filled
    /// and existing ones are kept.
    /// </summary>
    public static bool InitFriendlyNames(Extension dn, ISet<string> usedWebmeeting, ISet<string> usedClickToTalk)
    {
        if (!string.IsNullOrEmpty(dn.GetPropertyValue(WebmeetingPropertyName))
            && !string.IsNullOrEmpty(dn.GetPropertyValue(Click2TalkPropertyName)))
        {
            return false;
        }

        var suggested = InitFriendlyName(dn, usedWebmeeting, WebmeetingPropertyName);
        InitFriendlyName(dn, usedClickToTalk, Click2TalkPropertyName, suggested);
        return true;
    }

    public static bool SetFriendlyNames(Extension dn, ISet<string> usedWebmeeting, ISet<string> usedClickToTalk)
    {
        var name = dn.GetPropertyValue(WebmeetingPropertyName)?.ToLowerInvariant();
        // If someone has erased this, it's because it's invalid
        // We don't ban them from having Click2Talk without webmeeting
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        if (usedWebmeeting.Contains(name) || usedClickToTalk.Contains(name))
        {
            dn.SetProperty(WebmeetingPropertyName, "");
            dn.SetProperty(Click2TalkPropertyName, "");
            return false;
        }

        // The stored value is rewritten in lowercase. Click-to-talk takes the same name unless it
        // is already set or the name is taken there, and the name is then reserved in both sets.
        dn.SetProperty(WebmeetingPropertyName, name);
        InitFriendlyName(dn, usedClickToTalk, Click2TalkPropertyName, name);
        usedWebmeeting.Add(name);
        usedClickToTalk.Add(name);
        return true;
    }

    public static void InitFriendlyNames(Extension dn, IPhoneSystem ps)
    {
        InitFriendlyNames(dn, GetFriendlyNames(ps, WebmeetingPropertyName), GetFriendlyNames(ps, Click2TalkPropertyName));
    }

    private static string InitFriendlyName(Extension dn, ISet<string> used, string propertyName, string suggested = null)
    {
        var current = dn.GetPropertyValue(propertyName);
        if (!string.IsNullOrEmpty(current))
        {
            return current;
        }

        // Without a suggestion, the name is built from the first name plus the last name.
        var name = GenerateFriendlyName(used, string.IsNullOrEmpty(suggested) ? dn.FirstName + dn.LastName : suggested);
        used.Add(name);
        dn.SetProperty(propertyName, name);
        return name;
    }

    /// <summary>
    /// For example, "Jean-Luc Picard" gives "jeanlucpicard", and anything longer than 20 characters
    /// is cut to 20. An empty or taken result is replaced by random default names until one is
    /// free. The random form is the prefix plus up to ten digits, at most 17 characters, so it
    /// never needs cutting.
    /// </summary>
    private static string GenerateFriendlyName(ISet<string> used, string suggested)
    {
        suggested = Regex.Replace(suggested, "[^A-Za-z0-9]", string.Empty).ToLowerInvariant();
        if (suggested.Length > MaxLength)
        {
            suggested = suggested.Substring(0, MaxLength);
        }

        while (string.IsNullOrEmpty(suggested) || used.Contains(suggested))
        {
            suggested = RandomDefault();
        }
        return suggested;
    }

    public static string RandomDefault() => DefaultFriendlyNamePrefix + Random.Shared.Next(0, int.MaxValue);

    public static string GenerateWebmeeting(IPhoneSystem phoneSystem, string firstName, string familyName)
    {
        return GenerateFriendlyName(phoneSystem, firstName, familyName, WebmeetingPropertyName);
    }

    /// <summary>
    /// Returns a free name without storing it or adding it to any set.
    /// </summary>
    public static string GenerateFriendlyName(IPhoneSystem phoneSystem, string firstName, string familyName, string propertyName)
    {
        return GenerateFriendlyName(GetFriendlyNames(phoneSystem, propertyName), firstName + familyName);
    }

    private static HashSet<string> GetFriendlyNames(IPhoneSystem phoneSystem, string propertyName)
    {
        // ToHashSet reads every property before the using block disposes the loaded DNs.
        using var exts = phoneSystem.GetDN().GetDisposer();
        return GetFriendlyNames(exts, propertyName);
    }

    public static HashSet<string> GetFriendlyNames(IEnumerable<DN> exts, string propertyName)
    {
        return exts.Select(ext => ext.GetPropertyValue(propertyName))
          .Where(prop => !string.IsNullOrEmpty(prop))
          .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
