/*
 * Helpers of the login and token flows: the caller's address, the desktop-app client test, the
 * basic claims of a token (user name and token id) and role names as role claims, the claims of the
 * admin app, an extension's security stamp, and the refresh token kept in an HTTP-only cookie.
 */
using System.Net;
using System.Security.Claims;
using _BRIVOLIA.Authorization.Models;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using Microsoft.AspNetCore.Http;
using SOLLAVEX.Configuration;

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

    /// <summary>The cookie that keeps the web client's refresh token.</summary>
    public const string RefreshTokenCookieName = "RefreshToken";

    /// <summary>The role of an admin app (customer portal) token given for the whole system.</summary>
    public static Claim[] AdminAppClaims => [new Claim(ClaimTypes.Role, "AdminApp")];

    /// <summary>
    /// The claims of an admin app (customer portal) token given for one company: its group as the
    /// tenant (062 scopes the API to it) and the company administrator's role.
    /// </summary>
    public static Claim[] GetTenantGroupClaims(this Group group) =>
        [new Claim("Tenant", group.Number), new Claim(ClaimTypes.Role, "Admin")];

    /// <summary>
    /// The security stamp of the extension with the number (made and saved on first use), which a
    /// refresh token of the first version carries; false when no extension has the number.
    /// </summary>
    public static bool TryGetOrCreateLastUpdated(IPhoneSystem phoneSystem, string number, out string lastUpdated)
    {
        using var dn = phoneSystem.GetDNByNumber(number);
        lastUpdated = dn is SOLLAVEX.Configuration.Extension ext ? ext.GetOrInitLastUpdated(saveIfNeeded: true) : null;
        return lastUpdated != null;
    }

    /// <summary>Keeps the login's refresh token in an HTTP-only cookie until it expires.</summary>
    public static void SetRefreshToken(this HttpContext context, AuthenticationResult result) =>
        context.Response.Cookies.Append(RefreshTokenCookieName, result.RefreshToken, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = context.Request.IsHttps,
            Expires = result.RefreshTokenExpires,
        });

    public static void ClearRefreshToken(this HttpContext context) => context.Response.Cookies.Delete(RefreshTokenCookieName);

    /// <summary>The refresh token of the request's cookie; null without one.</summary>
    public static string GetRefreshToken(this HttpRequest request) => request.Cookies[RefreshTokenCookieName];
}
