// Stand-in for the JSON web key manager library: its options (the algorithm of new keys).
using NetDevPack.Security.Jwt.Core.Jwa;

namespace NetDevPack.Security.Jwt.Core;

public class JwtOptions
{
    public Algorithm Jws { get; set; } = Algorithm.Create("ES256");
}
