// Stand-in for the JSON web key manager library: the key store and the signing service.
using Microsoft.IdentityModel.Tokens;
using NetDevPack.Security.Jwt.Core.Model;

namespace NetDevPack.Security.Jwt.Core.Interfaces;

public interface IJsonWebKeyStore
{
    Task Store(KeyMaterial keyMaterial);

    /// <summary>The newest key that is neither revoked nor expired, or null.</summary>
    Task<KeyMaterial> GetCurrent();

    /// <summary>The key with this key id, or null.</summary>
    Task<KeyMaterial> Get(string keyId);
}

public interface IJwtService
{
    /// <summary>Credentials of the current key; a new key is made and stored when there is none.</summary>
    Task<SigningCredentials> GetCurrentSigningCredentials();
}
