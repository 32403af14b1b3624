/*
 * Builds a regex, generated at compile time, that matches exactly four dash-separated groups of
 * four ASCII letters or digits, such as AB12-cd34-EF56-gh78.
 */
using System.Text.RegularExpressions;

namespace Blazor.Presentation.Client
{
    internal static partial class RegexUtilities
    {
        [GeneratedRegex("^([A-Za-z0-9]){4}-([A-Za-z0-9]){4}-([A-Za-z0-9]){4}-([A-Za-z0-9]){4}$")]
        internal static partial Regex Guid();
    }
}
