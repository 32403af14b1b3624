// Stand-in for the JSON web key manager library: signing credentials from the store's current
// key; when the store holds none, a new ECDSA key of the configured algorithm is made and stored
// (private JWK in Parameters, public JWK in PublicKey).
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using NetDevPack.Security.Jwt.Core.Interfaces;
using NetDevPack.Security.Jwt.Core.Model;

namespace NetDevPack.Security.Jwt.Core;

public class JwtService(IJsonWebKeyStore store, IOptions<JwtOptions> options) : IJwtService
{
    public async Task<SigningCredentials> GetCurrentSigningCredentials()
    {
        var current = await store.GetCurrent() ?? await NewKey();
        return new SigningCredentials(new JsonWebKey(current.Parameters), current.Type);
    }

    private async Task<KeyMaterial> NewKey()
    {
        var alg = options.Value.Jws;
        using var ecdsa = ECDsa.Create(alg.Curve);
        var p = ecdsa.ExportParameters(true);
        var kid = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(16));
        var publicJwk = new Dictionary<string, string>
        {
            ["kty"] = "EC", ["use"] = "sig", ["alg"] = alg.Alg, ["kid"] = kid, ["crv"] = alg.CurveName,
            ["x"] = Base64UrlEncoder.Encode(p.Q.X), ["y"] = Base64UrlEncoder.Encode(p.Q.Y),
        };
        var privateJwk = new Dictionary<string, string>(publicJwk) { ["d"] = Base64UrlEncoder.Encode(p.D) };
        var key = new KeyMaterial
        {
            KeyId = kid,
            Type = alg.Alg,
            Parameters = JsonSerializer.Serialize(privateJwk),
            PublicKey = JsonSerializer.Serialize(publicJwk),
            CreationDate = DateTime.UtcNow,
        };
        await store.Store(key);
        return key;
    }
}
