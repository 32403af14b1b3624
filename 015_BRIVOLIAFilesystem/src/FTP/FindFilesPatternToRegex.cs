/*
 * Turns a file-search wildcard pattern ("*.zip", "backup.?.zip") into a regular expression over a
 * whole bare file name, for listings that have no server-side pattern filter: '*' stands for any
 * run of characters, '?' for one character, everything else for itself, letter case ignored as in
 * local file searches. An empty pattern and "*.*" match every name.
 */
using System.Text.RegularExpressions;

namespace _BRIVOLIA.Filesystem.FTP
{
    internal static class FindFilesPatternToRegex
    {
        public static Regex Convert(string pattern)
        {
            if (string.IsNullOrEmpty(pattern) || pattern == "*.*")
                pattern = "*";
            var body = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
            return new Regex("^" + body + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
