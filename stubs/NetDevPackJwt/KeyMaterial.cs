// Stand-in for the JSON web key manager library: one stored signing key. Parameters holds the
// private key as JWK JSON, PublicKey the public part only.
namespace NetDevPack.Security.Jwt.Core.Model;

public class KeyMaterial
{
    public string KeyId { get; set; }
    public string Type { get; set; }
    public string Parameters { get; set; }
    public string PublicKey { get; set; }
    public bool IsRevoked { get; set; }
    public string RevokedReason { get; set; }
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiredAt { get; set; }
}
