/*
 * Orders extension-style strings made of a non-digit prefix and up to nine digits by their numeric
 * value when the prefixes agree, ignoring case. Pairs of such strings whose prefixes differ are
 * ordered by prefix, ignoring case. Every other pair falls back to ordinal comparison.
 */
using System.Text.RegularExpressions;

namespace XAPI.Helpers
{
    public partial class DnNumberComparer : IComparer<string>
    {
        /// <summary>
        /// The prefix needs at least one non-digit, so pure numbers such as "100" and "99" fall
        /// back to ordinal order, where "100" sorts first. Nine digits always fit in an int.
        /// </summary>
        [GeneratedRegex(@"^(?<prefix>[^0-9]+)(?<number>[0-9]{1,9})$")]
        private static partial Regex NumberRegexp();

        public int Compare(string x, string y)
        {
            if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y))
                return string.Compare(x, y, StringComparison.Ordinal);

            // Get number part 
            var xMatch = NumberRegexp().Match(x);
            if (!xMatch.Success)
                return string.Compare(x, y, StringComparison.Ordinal);
            var yMatch = NumberRegexp().Match(y);
            if (!yMatch.Success)
                return string.Compare(x, y, StringComparison.Ordinal);

            // Compare prefixes
            if (!string.Equals(xMatch.Groups["prefix"].Value, yMatch.Groups["prefix"].Value, StringComparison.OrdinalIgnoreCase))
                return string.Compare(xMatch.Groups["prefix"].Value, yMatch.Groups["prefix"].Value, StringComparison.OrdinalIgnoreCase);

            var xNum = int.Parse(xMatch.Groups["number"].Value);
            var yNum = int.Parse(yMatch.Groups["number"].Value);

            // Example: "ext9" and "EXT10" compare 9 with 10 and come out negative, where ordinal
            // order would put "EXT10" first; "a1" and "A1" compare equal.
            return xNum.CompareTo(yNum);
        }
    }
}
