/*
 * Declares source-generated regular expressions as private partials of CMUtils and Security, so
 * each pattern is built at compile time and is reachable only through those classes' methods. Most
 * Security patterns match the characters a sanitizer strips.
 */
using System.Text.RegularExpressions;

namespace McuRouter;

public partial class CMUtils
{
    [GeneratedRegex("^[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$")]
    private static partial Regex RXFacilityId();
}

public partial class CMUtils
{
    [GeneratedRegex("[0-9]+")]
    private static partial Regex RxOnlyNumbers();
}

public partial class CMUtils
{
    /// <summary>
    /// The lookahead limits the whole name to 4–253 characters. No label may start with a hyphen
    /// and each must end with a letter or digit; the last label is 2–63 letters, so 'a.bc' matches
    /// and 'localhost' does not.
    /// </summary>
    [GeneratedRegex(@"(?=^.{4,253}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\.)+[a-zA-Z]{2,63}$)")]
    private static partial Regex RxValidHost();
}

public partial class Security
{
    // This one is the most restrictive. Use it whenever you think you can (and nobody will kill you)
    [GeneratedRegex("[^a-z0-9._\\-]", RegexOptions.IgnoreCase)]
    private static partial Regex SanitizeParanoid();
    /// <summary>
    /// Strips what an unquoted address can't hold (spaces, double quotes, brackets, commas...)
    /// and keeps the other characters an address may have before the @, such as + and '.
    /// </summary>
    [GeneratedRegex("[^a-z0-9_.\\-@+!#$%&'*/=?^`{|}~]", RegexOptions.IgnoreCase)]
    private static partial Regex SanitizeEmail();
    [GeneratedRegex(@"[^a-z0-9._:\-]", RegexOptions.IgnoreCase)]
    private static partial Regex RXSimpleHost();
    [GeneratedRegex(@"['""\/%]", RegexOptions.IgnoreCase)]
    private static partial Regex RXSimpleString();
    [GeneratedRegex("[^a-zA-Z0-9_.\\-:%]", RegexOptions.IgnoreCase)]
    private static partial Regex RXLogoString();
    [GeneratedRegex("[^A-Za-z/_]", RegexOptions.IgnoreCase)]
    private static partial Regex RXTimezone();
    /// <summary>
    /// Keeps only hex digits and the * and ? characters.
    /// </summary>
    [GeneratedRegex("[^a-f0-9*?]", RegexOptions.IgnoreCase)]
    private static partial Regex RXToken();
}
