/*
 * The services of the authorization part as the web programs call them: token building and
 * validation, claims, login and logout, the IP allow-list, password-reset mail, one-time and
 * shared provisioning links, phone provisioning and credential regeneration.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Claims;
using _BRIVOLIA.Authorization.Models;
using ConfigurationManagementModel.Phones;
using ExtensionUtils;
using ExtensionUtils.Parameters;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

/// <summary>
/// Declares the contracts of the authorization services that the web programs call: token building
/// and unpacking, claims, login and logout, the address allow-list, reset mail, provisioning links,
/// phone provisioning and credential regeneration. Only signatures appear here, so each
/// implementation must keep these shapes. The NotNullWhen(true) attributes on the Try methods
/// promise a non-null out value whenever the method returns true.
/// </summary>
public interface IJwtTokenService
{
    TokenValidationParameters AccessTokenValidationParameters { get; }
    TokenValidationParameters RefresTokenValidationParameters { get; }
    TimeSpan RefreshTokenExpiry { get; }
    Task<AccessToken> BuildAccessToken(IServiceProvider serviceProvider, Claim[] claims, int expires_in_minutes = 0, CancellationToken cancellationToken = default);
    string BuildRefreshToken(string userName, string id);
    /// <summary>
    /// Builds a refresh token from a stored RefreshToken record, matching a RefreshTokenClaim of
    /// Version 2, while BuildRefreshToken takes a user name and id as a version 1 token carries.
    /// </summary>
    Task<string> BuildRefreshTokenV2(IServiceProvider serviceProvider, _BRIVOLIA.UserData.TokenStorage.RefreshToken refreshToken, CancellationToken cancellationToken);
    /// <summary>
    /// On true, refreshToken is non-null and its Version tells which of the two builders made the
    /// token; on false, callers must not read it.
    /// </summary>
    bool TryUnpackToken(string token, [NotNullWhen(true)] out RefreshTokenClaim? refreshToken);
}

public interface IClaimsService
{
    /// <summary>
    /// Claims are chosen from the directory entry together with the request's address, client id
    /// and scope.
    /// </summary>
    Claim[] GetClaims(DN dn, TokenRequestContext tokenRequestContext);
}

public interface ILoginService
{
    /// <summary>
    /// absoluteExpiry is optional, so a login can be made without a fixed end time.
    /// </summary>
    Task<AuthenticationResult> Login(HttpContext context, Login login, DateTimeOffset? absoluteExpiry = null, CancellationToken cancellationToken = default);
    Task Logout(HttpContext context, CancellationToken cancellationToken);
}

public interface IWhitelistService
{
    bool IsWhitelisted(IPAddress addr);
    bool IsExternal(IPAddress addr);
}

public interface IResetEmailService
{
    Task<ResetPasswordResult> SendResetPasswordEmail(string userName, string originatorIp, CancellationToken cancellationToken);
}

public interface IOneTimeProvisionService
{
    string GenerateUserSecret(string userName);
    /// <summary>
    /// Turns a secret from GenerateUserSecret back into its user name; userName is non-null only
    /// when this returns true.
    /// </summary>
    bool TryGetUsername(string secret, [NotNullWhen(true)] out string? userName);
}

public interface ISharedProvisionService
{
    /// <summary>
    /// Returns null when no extension matches the provisioning id.
    /// </summary>
    Extension? GetExtension(string provId);
}

public interface IProvisionService
{
    void Provision(IProvisionDevice device, Extension extension);
    bool Reprovision(SIPDevice device, bool force = false);
    Task<bool> Reboot(SIPDevice device);
}

public interface IRegenerateExtensionService
{
    Task<Extension> Regenerate(Extension extension, RegenerateOptions opts, string ipAddress, CancellationToken token);
}
