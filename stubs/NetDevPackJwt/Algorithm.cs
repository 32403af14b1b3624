// Stand-in for the JSON web key manager library: the signing algorithm chosen in the options
// (the ECDSA ones: ES256, ES384, ES512).
using System.Security.Cryptography;

namespace NetDevPack.Security.Jwt.Core.Jwa;

public sealed class Algorithm
{
    private Algorithm(string alg, ECCurve curve, string curveName)
    {
        Alg = alg;
        Curve = curve;
        CurveName = curveName;
    }

    /// <summary>The JWA name ("ES256").</summary>
    public string Alg { get; }

    internal ECCurve Curve { get; }

    /// <summary>The JWK curve name ("P-256").</summary>
    internal string CurveName { get; }

    public static Algorithm Create(string algorithm) => algorithm switch
    {
        "ES256" => new Algorithm("ES256", ECCurve.NamedCurves.nistP256, "P-256"),
        "ES384" => new Algorithm("ES384", ECCurve.NamedCurves.nistP384, "P-384"),
        "ES512" => new Algorithm("ES512", ECCurve.NamedCurves.nistP521, "P-521"),
        _ => throw new NotSupportedException($"Algorithm {algorithm} is not supported"),
    };

    public override string ToString() => Alg;
}
