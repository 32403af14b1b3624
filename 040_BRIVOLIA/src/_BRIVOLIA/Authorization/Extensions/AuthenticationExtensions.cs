/*
 * Helpers of the login and token flows: the caller's address, the desktop-app client test, the
 * basic claims of a token (user name and token id) and role names as role claims.
 */
using System.Net;
using System.Security.Claims;
using ExtensionUtils;
using Microsoft.AspNetCore.Http;

namespace _BRIVOLIA.Authorization.Extensions;

public static class AuthenticationExtensions
{
    /// <summary>The remote address as text (an IPv4 address mapped into IPv6 as IPv4); loopback when unknown.</summary>
    public static string GetRemoteIp(this HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress ?? IPAddress.Loopback;
        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }

    public static bool IsDesktopApp(this TokenRequestContext context) => ClientType.IsDesktopApp(context.ClientId);

    /// <summary>The user's name and the id (jti) that logout and refresh use to find the token.</summary>
    public static List<Claim> GetBasicClaims(this string username, string id) =>
    [
        new Claim(ClaimTypes.Name, username),
        new Claim("jti", id),
    ];

    public static IEnumerable<Claim> RolesToClaims(this IEnumerable<string> roles) =>
        roles.Select(role => new Claim(ClaimTypes.Role, role));
}
