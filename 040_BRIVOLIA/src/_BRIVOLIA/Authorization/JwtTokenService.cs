/*
 * Issues and validates the web interface's tokens. Access tokens are signed JWTs with the /api
 * audience. Refresh tokens are either signed JWTs with the /token audience carrying only jti, or
 * older time-limited Data Protection payloads holding a serialized RefreshTokenClaim. Signing uses
 * a scoped signing service, and validation resolves keys by key id from a scoped key store.
 * Lifetimes are read from phone system parameters on every use.
 */
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;
using _BRIVOLIA.Authorization.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using _BRIVOLIA.Authorization.JwtKeyStorage;
using NetDevPack.Security.Jwt.Core.Interfaces;
using NetDevPack.Security.Jwt.Core.Model;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Authorization;

public sealed class JwtTokenService : IJwtTokenService, IDisposable
{
    public const string JwtAccessExpirationMinutes = "JWT_ACCESS_EXPIRATION";

    public const string JwtRefreshExpirationDays = "JWT_REFRESH_EXPIRATION";

    private readonly IPhoneSystem phoneSystem;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<JwtTokenService> logger;
    private readonly TimeProvider timeProvider;

    public JwtTokenService(
        IPhoneSystem phoneSystem,
        IServiceProvider serviceProvider,
        ILogger<JwtTokenService> logger,
        IDataProtectionProvider provider,
        TimeProvider timeProvider)
    {
        this.phoneSystem = phoneSystem;
        _serviceProvider = serviceProvider;
        this.logger = logger;
        this.timeProvider = timeProvider;

        // The external host is read once: it is written as iss into every token and is the only
        // issuer accepted on validation for this instance's lifetime.
        _issuer = phoneSystem.GetPbxExternalHost();
        _refreshTokenProtector = provider.CreateProtector(purpose: "RefreshToken.V1").ToTimeLimitedDataProtector();

        AccessTokenValidationParameters = this.CreateValidationParameters(_accessAudience);
        RefresTokenValidationParameters = this.CreateValidationParameters(_refreshAudience);
    }

    public TokenValidationParameters AccessTokenValidationParameters { get; }

    public TokenValidationParameters RefresTokenValidationParameters { get; }

    private TokenValidationParameters CreateValidationParameters(string audience)
    {
        return new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKeyResolver = (token, securityToken, kid, validationParameters) =>
            {
                // The key store is resolved from a new scope for each lookup, and the scope is
                // disposed when the resolver returns.
                using var scope = _serviceProvider.CreateScope();

                var store = scope.ServiceProvider.GetRequiredService<IJsonWebKeyStore>();

                KeyMaterial? key = store.Get(kid).Result;

                // A key is refused when it is missing, when the token's not-before is more than
                // one second earlier than the key's creation, or when the token became valid at or
                // after the key expired. For example, a key created at 10:00:00 rejects a token
                // valid from 09:59:58 but accepts one valid from 09:59:59.5.
                if (key == null || (securityToken.ValidFrom.AddSeconds(1) < key.CreationDate || key.ExpiredAt != null && securityToken.ValidFrom >= key.ExpiredAt))
                {
                    return [];
                }

                return key == null ? Array.Empty<SecurityKey>() : new[] { JsonWebKey.Create(key.PublicKey) };
            },
            ValidIssuer = _issuer,
            ValidAudience = audience,
            ClockSkew = TimeSpan.Zero
        };
    }


    private readonly SemaphoreSlim _currentCreds = new(1);

    private async Task<SigningCredentials> GetSigningCredentials(
        IServiceProvider serviceProvider,
        CancellationToken cancellationToken)
    {
        // This one-slot semaphore serializes calls to the signing service, and the release in
        // finally keeps a failed fetch from blocking later callers.
        await _currentCreds.WaitAsync(cancellationToken);
        try
        {
            var jwt = serviceProvider.GetRequiredService<IJwtService>();
            return await jwt.GetCurrentSigningCredentials();
        }
        finally
        {
            _currentCreds.Release();
        }

    }

    private string CreateToken(SigningCredentials signingCredentials, Claim[] claims, DateTime issuedAt, DateTime expires,
        string audience)
    {

        var tokenHandler = new JwtSecurityTokenHandler();

        // issuedAt serves as both not-before and issued-at, so the token is valid from the moment
        // it is created.
        var tokenDescriptor = tokenHandler.CreateJwtSecurityToken(_issuer, audience, new ClaimsIdentity(claims), issuedAt,
            expires, issuedAt, signingCredentials);

        return tokenHandler.WriteToken(tokenDescriptor);

    }


    public async Task<AccessToken> BuildAccessToken(IServiceProvider serviceProvider, Claim[] claims,
        int expires_in_minutes = 0, CancellationToken cancellationToken = default)
    {
        var credentials = await GetSigningCredentials(serviceProvider, cancellationToken);

        var now = timeProvider.GetUtcNow().UtcDateTime;

        // A caller may only shorten the lifetime: with a configured 60, a request for 15 gives 15,
        // while 0, a negative value or 90 gives 60.
        var minutes = expires_in_minutes > 0 && expires_in_minutes < AccessExpirationMinutes
            ? expires_in_minutes
            : AccessExpirationMinutes;

        return new AccessToken(
            CreateToken(credentials, claims, now, now.AddMinutes(minutes), _accessAudience),
            minutes);
    }

    private const string _accessAudience = "/api";
    private const string _refreshAudience = "/token";

    private readonly ITimeLimitedDataProtector _refreshTokenProtector;
    private readonly string _issuer;

    private int AccessExpirationMinutes
    {
        get
        {
            // The value is read on each access, so a parameter change applies to the next token; a
            // missing or non-numeric value yields 60.
            if (!int.TryParse(phoneSystem.GetParameterValue(JwtAccessExpirationMinutes), out int m))
            {
                return 60;
            }

            return m;
        }
    }


    public string BuildRefreshToken(string userName, string id)
    {
        var claim = new RefreshTokenClaim { Name = userName, Id = id };
        var plainText = JsonSerializer.Serialize(claim);

        // The JSON of name and id is protected with an expiry RefreshTokenExpiry from now, after
        // which Unprotect in TryUnpackToken fails.
        return _refreshTokenProtector.Protect(plainText, timeProvider.GetUtcNow().Add(RefreshTokenExpiry));
    }
    public async Task<string> BuildRefreshTokenV2(
        IServiceProvider serviceProvider,
        _BRIVOLIA.UserData.TokenStorage.RefreshToken refreshToken,
        CancellationToken cancellationToken)
    {
        var credentials = await GetSigningCredentials(serviceProvider, cancellationToken);

        var now = timeProvider.GetUtcNow().UtcDateTime;

        // The refresh JWT carries only the stored token value as jti, and its expiry comes from
        // the stored record rather than from RefreshTokenExpiry.
        return CreateToken(credentials, [
            new Claim("jti", refreshToken.Token)
        ], now, refreshToken.Expires.UtcDateTime, _refreshAudience);
    }

    /// <summary>
    /// The JWT form is tried first. The Data Protection form is tried only when the string is not a
    /// well-formed JWT, so a well-formed JWT that fails validation, such as an expired one, is
    /// rejected without the fallback.
    /// </summary>
    public bool TryUnpackToken(string token, [NotNullWhen(true)] out RefreshTokenClaim? refreshToken)
    {
        if (!string.IsNullOrEmpty(token))
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();

                var result = tokenHandler.ValidateToken(token, RefresTokenValidationParameters, out _);

                var jti = result.FindFirstValue("jti");

                if (string.IsNullOrWhiteSpace(jti))
                {
                    refreshToken = null;
                    return false;
                }

                refreshToken = new RefreshTokenClaim
                {
                    Id = jti,
                    Version = 2,
                };
                return true;
            }
            catch (SecurityTokenMalformedException)
            {
            }
            catch
            {
                refreshToken = null;
                return false;
            }

            try
            {
                // Unprotect throws when the payload was not made by this protector or has expired,
                // and the catch below turns that into false.
                refreshToken = JsonSerializer.Deserialize(_refreshTokenProtector.Unprotect(token), RefreshTokenClaimJsonContext.Default.RefreshTokenClaim);
                return refreshToken != null;
            }
            catch (Exception)
            {

            }
        }

        refreshToken = null;
        return false;
    }

    public TimeSpan RefreshTokenExpiry =>
        TimeSpan.FromDays(int.TryParse(phoneSystem.GetParameterValue(JwtRefreshExpirationDays), out int m) ? m : 60);

    public void Dispose()
    {
        _currentCreds.Dispose();
    }
}
