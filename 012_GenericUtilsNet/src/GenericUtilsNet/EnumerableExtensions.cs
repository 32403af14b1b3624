using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GenericUtilsNet
{
    public static class EnumerableExtensions
    {
        public static Dictionary<TKey, R> ToIgnoreNonUniqueDictionary<TKey, R>(this IEnumerable<R> src, System.Func<R, TKey> keySelector)
        {
            return src
                .GroupBy(keySelector) //remove dups
                .ToDictionary(x => x.Key, y => y.First());
        }

        /// <summary>
        /// Performs the specified action on each element of the current instance of type <see cref="IEnumerable{T}"/>.
        /// </summary>        
        /// <typeparam name="T">The element type.</typeparam>
        /// <param name="sequence">The sequence that will be iterated on.</param>        
        /// <param name="action">The callback invoked for each element.</param>        
        public static void ForEach<T>(this IEnumerable<T> sequence, System.Action<T> action)
        {
            foreach (T item in sequence)
                action(item);
        }

        /// <summary>
        /// Executes a for every operation in which partitions of elements are executed asynchronously, and waits for completion.
        /// </summary>        
        /// <typeparam name="T">The element type.</typeparam>
        /// <param name="source">The source collection.</param>
        /// <param name="body">The delegate that is invoked once per element in the collection.</param>
        /// <param name="maxDegreeOfParallelism">
        /// A value that represents the maximum number of concurrent operations that should be performed.
        /// If non is specified, the default value is -1, which indicates no limit.
        /// </param>
        /// <param name="scheduler">
        /// The scheduler on which all tasks will be schedule.
        /// If non is specified or the value is null, the action will be executed on background threads.
        /// </param>        
        public static void AsyncParallelForEach<T>(this IEnumerable<T> source, System.Action<T> body,
                                                   int maxDegreeOfParallelism = -1, TaskScheduler scheduler = null)
        {
            Parallel.ForEach(source, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism, TaskScheduler = scheduler }, body);
        }

        /// <summary>
        /// Executes a foreach on a collection asynchronously.
        /// </summary>        
        /// <typeparam name="T">The element type.</typeparam>
        /// <param name="source">The source collection.</param>
        /// <param name="body">The delegate that is invoked once per element in the collection.</param>
        /// <param name="maxDegreeOfParallelism">
        /// A value that represents the maximum number of concurrent operations that should be performed.
        /// If non is specified, the default value is -1, which indicates no limit.
        /// </param>
        /// <param name="scheduler">
        /// The scheduler on which all tasks will be schedule.
        /// If non is specified or the value is null, the action will be executed on background threads.
        /// </param>          
        public static Task AsyncParallelForEach<T>(this IEnumerable<T> source, System.Func<T, ValueTask> body,
                                                   int maxDegreeOfParallelism = -1, TaskScheduler scheduler = null)
        {
            return Parallel.ForEachAsync(source, new ParallelOptions
            {
                TaskScheduler = scheduler,
                MaxDegreeOfParallelism = maxDegreeOfParallelism
            }, (param, token) => body(param));
        }
    }
}
