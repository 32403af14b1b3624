/*
 * Pairs an issued access token with its lifetime in minutes.
 */
namespace _BRIVOLIA.Authorization.Models;

public record AccessToken (string Token, int ExpiresInMinutes);
