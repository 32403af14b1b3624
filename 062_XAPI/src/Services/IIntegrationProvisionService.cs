/*
 * Gets an access token for a provisioning role on behalf of a user, then builds the provisioning
 * URL from that token, a remote storage flag, an application id and a path.
 */
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace XAPI.Services
{
    public interface IIntegrationProvisionService
    {
        Task<string> GetProvisionAccessToken(string provisionRole, ClaimsPrincipal user, CancellationToken cancellationToken);
        string GetProvisionURL(string provisionAccessToken, bool hasConfiguredRemoteStorageYet, string applicationId, string path);
    }
}
