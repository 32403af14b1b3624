/*
 * Lazily splits a sequence into consecutive lists of at most groupSize items. For five items and
 * size 2 it yields [a,b], then [c,d], then [e].
 */
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;
using static LoggerNet.Log;

namespace Integration.Exchange.Calendar
{
    internal static class EnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> GetEnumerableOfEnumerables<T>(this IEnumerable<T> enumerable, int groupSize)
        {
            var list = new List<T>(groupSize);
            foreach (var item in enumerable)
            {
                list.Add(item);
                if (list.Count == groupSize)
                {
                    yield return list;
                    // A new list is started rather than clearing the old one, so lists already
                    // yielded stay intact.
                    list = new List<T>(groupSize);
                }
            }
            if (list.Count > 0)
            {
                yield return list;
            }
        }
    }
}
