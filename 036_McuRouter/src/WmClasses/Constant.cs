/*
 * Holds compile-time generated regular expressions, callable only from within Constant: one fully
 * anchored product-key pattern, one domain-name pattern, one digit-run pattern, and several
 * negated character classes that each match a single disallowed character.
 */
using System.Text.RegularExpressions;

namespace WmClasses
{
    public partial class Constant
    {
        /// <summary>
        /// Without IgnoreCase, a key with lowercase letters fails.
        /// </summary>
        [GeneratedRegex("^[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$")]
        private static partial Regex ProductKeyRegex();

        [GeneratedRegex(@"[0-9]+")]
        private static partial Regex DigitRunRegex();

        /// <summary>
        /// The lookahead caps the whole name at 4–253 characters, so "a.bc" just qualifies.
        /// </summary>
        [GeneratedRegex(@"(?=^.{4,253}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\.)+[a-zA-Z]{2,63}$)")]
        private static partial Regex DomainNameRegex();

        [GeneratedRegex(@"[^a-z0-9._\-]", RegexOptions.IgnoreCase)]
        private static partial Regex UnsafeFileNameCharRegex();

        /// <summary>
        /// Uppercase letters count as invalid here, unlike in the case-insensitive classes.
        /// </summary>
        [GeneratedRegex(@"[^a-z0-9_.\-@]")]
        private static partial Regex InvalidSlashedCharRegex();

        [GeneratedRegex(@"[^a-z0-9._:\-]", RegexOptions.IgnoreCase)]
        private static partial Regex InvalidHostCharRegex();

        [GeneratedRegex(@"['""\/%]", RegexOptions.IgnoreCase)]
        private static partial Regex QuoteOrSlashCharRegex();

        [GeneratedRegex(@"[^a-zA-Z0-9_.\-:%]", RegexOptions.IgnoreCase)]
        private static partial Regex InvalidIdentifierCharRegex();

        [GeneratedRegex(@"[^A-Za-z/_]", RegexOptions.IgnoreCase)]
        private static partial Regex NonLetterSlashRegex();

        [GeneratedRegex(@"[^a-f0-9*?]", RegexOptions.IgnoreCase)]
        private static partial Regex NonHexWildcardRegex();
    }
}
