/*
 * Adds an IndexOf for any sequence that returns the zero-based position of the first element
 * matching a predicate.
 */
using System.Collections.Generic;
using System;

namespace XAPI
{
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Walks the sequence once and stops at the first match. For example, on [4, 7, 9] with x
        /// &gt; 5 it returns 1; an empty sequence or no match gives -1.
        /// </summary>
        public static int IndexOf<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate)
        {
            int index = 0;
            foreach (TSource item in source)
            {
                if (predicate(item)) return index;
                index++;
            }
            return -1;
        }
    }
}
