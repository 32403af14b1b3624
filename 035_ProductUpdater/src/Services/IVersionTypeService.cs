/*
 * Contract for an asynchronous lookup of the phone system's UpdateType, whose nullable result may
 * hold no value.
 */
using ProductUpdater.Utilities;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Services
{
    public interface IVersionTypeService
    {
        Task<UpdateType?> GetPhoneSystemVersionType(CancellationToken cancellationToken);
    }
}
