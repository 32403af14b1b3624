using System.Globalization;

namespace GenericUtilsNet
{
    /// <summary>Word-start search helpers for names.</summary>
    public static class SearchUtils
    {
        /// <summary>Characters between the words of a name or number.</summary>
        public static readonly char[] Separator = { ' ', '\t', ',', '.', '-', '_', '(', ')', '/', '@', '+' };

        /// <summary>True when <paramref name="source"/> starts with <paramref name="prefix"/>, ignoring case and accents ("Émile" starts with "emi").</summary>
        public static bool IsPrefixAccentInvariant(CompareInfo compareInfo, string source, string prefix)
        {
            return compareInfo.IsPrefix(source, prefix, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        }
    }
}
