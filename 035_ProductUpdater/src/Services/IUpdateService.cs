/*
 * Contract that builds and checks update lists from update sources, applies a list of updates and
 * returns the result, and returns category notifications.
 */
using ProductUpdater.Categories;
using ProductUpdater.Items;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Services
{
    public interface IUpdateService
    {
        /// <summary>
        /// The cancellation token comes first because a params array must be the last parameter; a
        /// call with no sources passes an empty array, not null.
        /// </summary>
        Task<IEnumerable<IUpdate>> BuildListForUpdateAsync(CancellationToken cancellationToken, params IUpdateSource[] checkEntities);
        Task<IEnumerable<IUpdate>> UpdateAsync(IEnumerable<IUpdate> items, CancellationToken cancellationToken);
        Task<IEnumerable<IUpdate>> CheckUpdateAsync(CancellationToken cancellationToken, params IUpdateSource[] updateSource);
        List<CategoryUpdate> GetNotification();
    }
}
