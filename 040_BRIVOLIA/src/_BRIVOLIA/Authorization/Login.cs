/*
 * What a client sends to log in, and what a token request tells about its caller: the caller's
 * IP address, the client id (web client, desktop app, app name) and the requested scope.
 */
namespace _BRIVOLIA.Authorization;

public class Login
{
    public string Username { get; set; }
    public string? Password { get; set; }
    public string? SecurityCode { get; set; }
}

public record TokenRequestContext(string Ip, string ClientId, string? Scope = null);
