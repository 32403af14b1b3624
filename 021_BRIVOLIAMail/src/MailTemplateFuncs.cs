/*
 * Resolves language and culture for mail and reads XML mail templates stored as phone system
 * parameters. Template lookup first normalises the name to the MAILTEMPLATE_ prefix. It then
 * prefers a custom variant, then a language-specific default, then a plain default. The language
 * comes from the extension, its primary group or the system setting. The file also collects
 * administrator mail addresses from group roles and an extra parameter.
 */
#region

using System.Text.RegularExpressions;
using System.Xml.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

#endregion

namespace _BRIVOLIA.Mail;

public static partial class MailTemplateFuncs
{
    /// <summary>
    /// Returns the system language override when it is set, and "EN" when it is not.
    /// </summary>
    public static string GetMyCulture2Letters(this IPhoneSystem ps)
    {
        var overrideValue = ps.GetParameterValue(ParameterDefinitions.SystemLanguageOverride.Name);

        if (!string.IsNullOrEmpty(overrideValue))
            return overrideValue;

        return "EN";
    }

    /// <summary>
    /// A null or unknown name falls back to the current culture, because the lookup exception is
    /// swallowed.
    /// </summary>
    private static System.Globalization.CultureInfo Convert2LettersToCulture(string? twoL)
    {
        try
        {
            if (twoL != null)
            {
                // "UK" in any case is looked up as en-gb.
                if (twoL.Equals("UK", StringComparison.OrdinalIgnoreCase))
                    twoL = "en-gb"; // fix for UK
                return System.Globalization.CultureInfo.GetCultureInfo(twoL);
            }
        }
        catch
        {
            /* Failed to set culture */
        }

        return System.Globalization.CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// When twoL is null, the system language override parameter is used, which may be null too.
    /// </summary>
    public static System.Globalization.CultureInfo GetMyCulture(this IPhoneSystem ps, string twoL)
    {
        return Convert2LettersToCulture(
            twoL ?? ps.GetParameterValue(ParameterDefinitions.SystemLanguageOverride.Name));
    }

    public static System.Globalization.CultureInfo GetMyCulture(string twoL)
    {
        return GetMyCulture(PhoneSystem.Root, twoL);
    }

    public static string? GetMailTemplate(this DN dn, string template)
    {
        return GetMailTemplate(dn, PhoneSystem.Root, template);
    }

    public static XDocument LoadMailTemplate(this DN dn, IPhoneSystem ps, string name)
    {
        var val = GetMailTemplate(dn, ps, name);
        return SafeXDocument.Parse(val ?? throw new Exception(name + " template not found"));
    }

    /// <summary>
    /// Checks in order the extension's own override, then its primary group's override, then the
    /// system language or "EN".
    /// </summary>
    private static string GetDNCulture2Letters(this DN dn, IPhoneSystem ps)
    {
        var replyLanguage = dn.GetPropertyValue("LANGUAGE_OVERRIDE");

        if (string.IsNullOrEmpty(replyLanguage))
            replyLanguage = dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group?.GetPropertyValue("LANGUAGE_OVERRIDE");

        if (string.IsNullOrEmpty(replyLanguage))
            replyLanguage = ps.GetMyCulture2Letters();

        return replyLanguage;
    }

    public static string? GetMailTemplate(this DN dn, IPhoneSystem ps, string template)
    {
        return GetMailTemplate(ps, template, () => dn.GetDNCulture2Letters(ps), out _);
    }

    public static string? GetMailTemplate(this IPhoneSystem ps, string template) =>
        GetMailTemplate(ps, template, ps.GetMyCulture2Letters, out _);

    public static string? GetMailTemplate(this IPhoneSystem ps, string template, out bool isDefault) =>
        GetMailTemplate(ps, template, ps.GetMyCulture2Letters, out isDefault);

    public static string GetRequiredMailTemplate(this IPhoneSystem ps, string template) =>
        GetMailTemplate(ps, template, ps.GetMyCulture2Letters, out _) ?? throw new Exception("Mail template not found");

    /// <summary>
    /// Example: "WELCOME" with language DE tries MAILTEMPLATE_WELCOME_CUSTOM, then
    /// MAILTEMPLATE_WELCOME_DE_DEFAULT, then MAILTEMPLATE_WELCOME_DEFAULT. isDefault is true once
    /// the custom value is empty.
    /// </summary>
    private static string? GetMailTemplate(
        IPhoneSystem ps,
        string template,
        Func<string> getTwoLetters,
        out bool isDefault)
    {
        isDefault = false;

        if (template == null)
            return null;

        template = FixTemplateNamePrefixAndCase(template);

        // A name already ending in _CUSTOM or _DEFAULT is read directly, with no fallback and no
        // language step.
        if (IsFullMailTemplatePath(template))
        {
            isDefault = IsDefaultMailTemplatePath(template);
            return ps.GetParameterValue(template);
        }

        var val = ps.GetParameterValue(template + "_CUSTOM");

        if (!string.IsNullOrEmpty(val))
            return val;

        isDefault = true;
        // getTwoLetters is only called when no custom template exists.
        val = ps.GetParameterValue(template + "_" + getTwoLetters() + "_DEFAULT");

        if (!string.IsNullOrEmpty(val))
            return val;

        return ps.GetParameterValue(template + "_DEFAULT");
    }

    public static XDocument LoadMailTemplate(this IPhoneSystem ps, string name)
    {
        var val = GetMailTemplate(ps, name);
        return SafeXDocument.Parse(val ?? throw new Exception(name + " template not found"));
    }

    public static string GetAdminEmails(this IPhoneSystem ps)
    {
        // System owners are included only when this parameter is exactly "1".
        var sendToSysOwners = ps.GetParameterValue("NOTIFY_SYSTEM_OWNERS") == "1";

        using var groups = ps.GetAll<SOLLAVEX.Configuration.Group>().GetDisposer();
        // Members that are not extensions give null addresses, and the set removes duplicates.
        var adminEmails = new HashSet<string>(groups
            .SelectMany(x => x.GroupMembers.Where(r =>
                r.CumulativeRights.rolename == "system_admins" ||
                (sendToSysOwners && r.CumulativeRights.rolename == "system_owners")))
            .Select(x => (x.DN as SOLLAVEX.Configuration.Extension)?.EmailAddress));

        // Extra addresses are comma-separated. Entries are trimmed, and blank ones are dropped.
        var additionalAdmins = ps.GetParameterValue("PBXERRORMAIL")?.Split(
            [','],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (additionalAdmins?.Length > 0)
            adminEmails.UnionWith(additionalAdmins);

        // Removes the null or empty addresses collected from members without a mail address. The
        // order of the joined result follows the set and is not sorted.
        adminEmails.RemoveWhere(string.IsNullOrEmpty);
        return string.Join(',', adminEmails);
    }

    public static string GetDefaultTemplatePath(string template) =>
        GetPartialTemplateName(template) + "_DEFAULT";

    public static string GetCustomTemplatePath(string template) =>
        GetPartialTemplateName(template) + "_CUSTOM";

    /// <summary>
    /// Only prepends the prefix when it is missing, checked case-sensitively, and trims trailing
    /// underscores. Case is left unchanged.
    /// </summary>
    private static string FixTemplateNamePrefixAndCase(string template)
    {
        const string prefix = "MAILTEMPLATE_";
        var ret = template.StartsWith(prefix, StringComparison.Ordinal)
            ? template
            : prefix + template;
        return ret.TrimEnd('_');
    }

    private static bool IsFullMailTemplatePath(string template) =>
        IsCustomMailTemplatePath(template) || IsDefaultMailTemplatePath(template);

    private static bool IsDefaultMailTemplatePath(string template) =>
        template.EndsWith("_DEFAULT", StringComparison.Ordinal);

    private static bool IsCustomMailTemplatePath(string template) =>
        template.EndsWith("_CUSTOM", StringComparison.Ordinal);

    [GeneratedRegex("(DEFAULT|CUSTOM)$")]
    private static partial Regex DefaultCustomRegex();

    /// <summary>
    /// Example: "WELCOME_DEFAULT" becomes "MAILTEMPLATE_WELCOME_DEFAULT", and the regex and trim
    /// turn it into "MAILTEMPLATE_WELCOME".
    /// </summary>
    private static string GetPartialTemplateName(string template)
    {
        template = FixTemplateNamePrefixAndCase(template);
        return DefaultCustomRegex().Replace(template, "").TrimEnd('_');
    }
}
