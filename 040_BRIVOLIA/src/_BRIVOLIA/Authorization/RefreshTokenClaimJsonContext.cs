using System.Text.Json.Serialization;
using _BRIVOLIA.Authorization.Models;

namespace _BRIVOLIA.Authorization;

[JsonSerializable(typeof(RefreshTokenClaim))]
internal partial class RefreshTokenClaimJsonContext : JsonSerializerContext
{
}
