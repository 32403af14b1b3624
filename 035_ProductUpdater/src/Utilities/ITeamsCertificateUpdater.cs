/*
 * Contract for an asynchronous, cancellable update of Teams certificates.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Utilities
{
    public interface ITeamsCertificateUpdater
    {
        Task UpdateAsync(CancellationToken cancellationToken);
    }
}
