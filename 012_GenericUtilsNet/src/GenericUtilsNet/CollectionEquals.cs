/*
 * Order-insensitive equality: sets compare size and set difference, and arrays compare as
 * multisets by counting each key's occurrences with lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GenericUtilsNet
{
    public static class CollectionEquals
    {
        public static bool EqualsInvariantOrder<TValue>(ISet<TValue> left, ISet<TValue> right)
        {
            return left.Count == right.Count && !left.Except(right).Any();
        }

        // O(n) runtime - assumes hashCode is implemented OK
        public static bool EqualsInvariantOrder<TValue>(TValue[] left, TValue[] right, IEqualityComparer<TValue> equalityComparer)
        {
            ArgumentNullException.ThrowIfNull(left, "left");
            ArgumentNullException.ThrowIfNull(right, "right");

            // Indexing a lookup with a missing key yields an empty group, so its count is 0.
            var rightCounts = right.ToLookup(v => v, equalityComparer);
            // Example: [a,a,b] vs [a,b,b] have equal length, but left's group a has 2 items
            // against right's 1, so the result is false.
            return left.Length == right.Length && left.ToLookup(v => v, equalityComparer).All(g => rightCounts[g.Key].Count() == g.Count());
        }

        public static bool EqualsInvariantOrder<TValue>(this TValue[] left, TValue[] right)
        {
            return EqualsInvariantOrder(left, right, EqualityComparer<TValue>.Default);
        }
    }
}
