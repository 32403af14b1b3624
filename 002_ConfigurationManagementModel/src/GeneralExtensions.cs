/*
 * Returns the zero-based position of the first element matching a predicate, stopping at that
 * match; for [a, b, c] and x == b it returns 1, and with no match it returns notFoundIndex.
 */
using System;
using System.Collections.Generic;
namespace ConfigurationManagementModel
{
    internal static class GeneralExtensions
    {
        internal static int IndexOf<T>(
                this IEnumerable<T> sequence, Func<T, bool> predicate, int notFoundIndex = -1)
        {
            var index = 0;
            foreach (var item in sequence)
            {
                if (predicate(item)) return index;
                index++;
            }
            return notFoundIndex;
        }
    }
}
