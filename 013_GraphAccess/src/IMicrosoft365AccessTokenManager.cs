/*
 * Obtains access tokens as strings, either from an explicit application id, tenant and certificate
 * with an optional cache bypass, or from a tenant id alone, or with no arguments, and can reset
 * the current token, and tells which application roles the current token grants.
 */
using System.Security.Cryptography.X509Certificates;

namespace Graph.Access;

public interface IMicrosoft365AccessTokenManager
{
    Task<string> GetAsync(
        string applicationId,
        string tenantId,
        X509Certificate2 cert,
        bool skipCache = false,
        CancellationToken cancellationToken = default);
    Task<string> GetAsync(string tenantId, CancellationToken cancellationToken = default);
    Task<string> GetAsync(CancellationToken token = default);
    void ResetAccessToken();

    /// <summary>The application roles (permissions such as Mail.Send) the current access token grants.</summary>
    Task<string[]> GetRolesAsync(CancellationToken token = default);
}
