/*
 * Resolves every path that starts with the given prefix, compared ordinally and case-sensitively,
 * to an empty string, and reports every other path as not found.
 */
using System;
using SolbeTor;

namespace Integration.Crm.Storing
{
    internal class PrefixDefaultsValueProvider : IValueProvider
    {
        private readonly string _prefix;
        public PrefixDefaultsValueProvider(string prefix)
        {
            _prefix = prefix;
        }

        public bool TryGetValue(string path, out object value)
        {
            value = string.Empty;
            return path.StartsWith(_prefix, StringComparison.Ordinal);
        }
    }
}
