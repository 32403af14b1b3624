/*
 * Contract for a parameterless asynchronous finalizing step that takes no cancellation token.
 */
using System.Threading.Tasks;

namespace ProductUpdater.Services
{
    public interface IUpdateFinalizer
    {
        Task FinalizeUpdateAsync();
    }
}
