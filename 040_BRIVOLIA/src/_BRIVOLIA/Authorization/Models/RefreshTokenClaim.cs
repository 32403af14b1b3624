/*
 * What a refresh token carries: the user name and id of an older (version 1) token, or the stored
 * token's value as Id with Version 2.
 */
namespace _BRIVOLIA.Authorization.Models;

public class RefreshTokenClaim
{
    public string? Name { get; set; }
    public string Id { get; set; }
    public int Version { get; set; }
}
