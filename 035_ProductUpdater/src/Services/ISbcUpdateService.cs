/*
 * Declares how session border controllers are checked and updated: single and batch checks return
 * SBC objects, version lookups and updates return SbcUpdate, and each asynchronous member takes a
 * CancellationToken.
 */
using _BRIVOLIA.SBC;
using ProductUpdater.Categories;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Services
{
    public interface ISbcUpdateService
    {
        Task<SBC> CheckSBCAsync(SBC sbc, CancellationToken cancellationToken);
        Task<IEnumerable<SBC>> CheckSBCsAsync(IEnumerable<SBC> sbcList, CancellationToken cancellationToken);
        Task<SbcUpdate> GetLatestVersionAsync(SBC sbc, CancellationToken cancellationToken);
        Task<IEnumerable<SBC>> UpdateAllReleasedAsync(CancellationToken cancellationToken);
        Task<SbcUpdate> UpdateAsync(SBC sbc, CancellationToken cancellationToken);
        /// <summary>
        /// The result is a nullable tuple, so callers must check HasValue before reading Sbcs and
        /// Version.
        /// </summary>
        Task<(IEnumerable<SBC> Sbcs, SbcUpdate Version)?> CheckSbcEntriesAsync(bool releaseOnly, CancellationToken cancellationToken);
        string Category { get; }
        bool Update(SBC sbc, SbcUpdate version);
    }
}
