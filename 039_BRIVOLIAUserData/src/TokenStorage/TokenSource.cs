/*
 * Carries the requesting user and client details copied into a new token.
 */
namespace _BRIVOLIA.UserData.TokenStorage;

public record struct TokenSource(string Username, string DisplayName, string IpAddress, string UserAgent);
