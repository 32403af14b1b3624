/*
 * Contract for installing security updates as one asynchronous step, which takes no cancellation
 * token.
 */
using System.Threading.Tasks;

namespace ProductUpdater.Services
{
    public interface ISecurityUpdatesInstaller
    {
        Task InstallSecurityUpdates();
    }
}
