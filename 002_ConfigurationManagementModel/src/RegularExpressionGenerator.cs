/*
 * Source-generated regex that accepts only non-empty strings of ASCII letters, digits, underscore,
 * plus, star and hash.
 */
using System.Text.RegularExpressions;

internal sealed partial class RegularExpressionGenerator
{
    [GeneratedRegex("^[a-zA-Z_0-9+*#]+$")]
    internal static partial Regex AllowedCharacters();
}
