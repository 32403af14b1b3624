/*
 * Stores a service key read from JSON and issues per-user credentials for given scopes.
 */
using Google.Apis.Auth.OAuth2;

namespace Integration.Google;

public interface IGoogleCredentialsManager
{
    bool HasCredential();
    GoogleCredential GetCredential( string userId, string[] scopes );
    void SetKey( string keyAsjson );
}
