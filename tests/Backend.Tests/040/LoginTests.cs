/*
 * Drives the login service and the token service through scopes of the shared host, then checks
 * the tokens, database rows and exceptions they produce. Login builds a fresh scope and request
 * for each call. ValidateAccess checks a token against the token service's access validation
 * parameters. Code computes a TOTP code from the secret stored on the extension. Each test creates
 * its own extensions, and the base class's Dispose removes them together with their tokens and
 * audit rows.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Exceptions;
using _BRIVOLIA.Authorization.Models;
using ExtensionUtils;
using Microsoft.IdentityModel.Tokens;
using OtpNet;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part040;

/// <summary>Login and logout, two-factor codes, and the access and refresh tokens they hand out.</summary>
public sealed class LoginTests : AuthorizationTestBase
{
    /// <summary>
    /// Each call gets its own scope, so two logins in one test share no scoped services.
    /// </summary>
    static async Task<AuthenticationResult> Login(string username, string password, string code = null)
    {
        using var scope = Scope();
        return await Resolve<ILoginService>(scope).Login(AuthorizationHost.Request(scope), new Login { Username = username, Password = password, SecurityCode = code });
    }

    static ClaimsPrincipal ValidateAccess(string token)
    {
        using var scope = Scope();
        // Throws a SecurityTokenException when the token fails those parameters, which the
        // tampered-token test relies on.
        return new JwtSecurityTokenHandler().ValidateToken(token, Resolve<IJwtTokenService>(scope).AccessTokenValidationParameters, out _);
    }

    /// <summary>
    /// The stored secret's UTF-8 bytes are the TOTP key, and Reload picks up a secret saved after
    /// the extension object was made. With at given, the code is for that moment, e.g. 30 seconds
    /// ahead for the next time step.
    /// </summary>
    static string Code(Extension ext, DateTime? at = null) =>
        new Totp(Encoding.UTF8.GetBytes(Reload(ext).GetPropertyValue(TOTP.SecretProperty))).ComputeTotp(at ?? DateTime.UtcNow);

    [Fact]
    public async Task Password_login_gives_an_access_token_that_validates_a_stored_refresh_token_and_an_audit_row_and_logout_revokes_it()
    {
        var ext = NewExtension();

        // Logs in by e-mail address; the access token's name claim must still be the number.
        var result = await Login(ext.EmailAddress, "Secret-pw1");

        var user = ValidateAccess(result.AccessToken.Token);
        Assert.Equal(ext.Number, user.FindFirstValue(ClaimTypes.Name));
        Assert.Contains(user.FindAll(ClaimTypes.Role), c => c.Value == "MyUser");
        Assert.Equal(60, result.AccessToken.ExpiresInMinutes);
        var stored = Assert.Single(await RefreshTokens(ext.Number));
        Assert.False(stored.Revoked);
        // The stored refresh row's token value equals the access token's jti, which links the two.
        Assert.Equal(stored.Token, user.FindFirstValue("jti"));
        using (var scope = Scope())
        {
            Assert.True(Resolve<IJwtTokenService>(scope).TryUnpackToken(result.RefreshToken, out var claim));
            // A refresh token from login unpacks with version 2, while the one built directly in
            // another test unpacks with 0.
            Assert.Equal((stored.Token, 2), (claim.Id, claim.Version));
        }
        // AuditRows waits for the writer, since the row may arrive after Login has returned.
        Assert.Contains(await AuditRows(ext.Number), r => r.Action == (int)AuditActionType.USER_WEB_LOGIN_OK && r.Type == 1001 && r.Name == "Web Client");

        using (var scope = Scope())
        {
            var request = AuthorizationHost.Request(scope);
            // Logout reads the caller from request.User, so the validated principal is set on the
            // request first.
            request.User = user;
            await Resolve<ILoginService>(scope).Logout(request, CancellationToken.None);
        }
        // The row stays in the table but is now marked revoked.
        Assert.True(Assert.Single(await RefreshTokens(ext.Number)).Revoked);
    }

    [Fact]
    public async Task Wrong_password_unknown_user_and_closed_web_access_are_refused_alike_and_leave_no_token()
    {
        var ext = NewExtension();
        // ALLOW_WEBCLIENT set to "0" closes web access for this extension only.
        var closed = NewExtension(more: e => e.SetProperty("ALLOW_WEBCLIENT", "0"));

        // The exception carries the caller address, taken from the request's RemoteIpAddress.
        var wrong = await Assert.ThrowsAsync<InvalidPasswordException>(() => Login(ext.Number, "wrong"));
        Assert.Equal("127.0.0.1", wrong.RemoteIp);
        // A name built from the tag exists nowhere, so this is the unknown-user case. It throws
        // the same type as a wrong password.
        await Assert.ThrowsAsync<InvalidPasswordException>(() => Login("40nobody" + Tag, "Secret-pw1"));
        await Assert.ThrowsAsync<InvalidPasswordException>(() => Login(closed.Number, "Secret-pw1"));
        // Neither refused login left a refresh-token row.
        Assert.Empty(await RefreshTokens(ext.Number));
        Assert.Empty(await RefreshTokens(closed.Number));
    }

    [Fact]
    public async Task Two_factor_enrolment_hands_out_a_secret_then_codes_are_checked_and_a_replayed_code_is_refused()
    {
        // Two-factor is required but not yet enabled, so the first login starts enrolment.
        var ext = NewExtension(more: e => e.Set2FARequired(true));

        var enrol = await Assert.ThrowsAsync<SecurityCodeRequiredException>(() => Login(ext.Number, "Secret-pw1"));
        Assert.Equal(ext.Number, enrol.TwoFactorAuth.Account);
        // The manual key is the Base32 form of the stored secret's UTF-8 bytes, with the '='
        // padding removed.
        Assert.Equal(Base32Encoding.ToString(Encoding.UTF8.GetBytes(Reload(ext).GetPropertyValue(TOTP.SecretProperty))).TrimEnd('='), enrol.TwoFactorAuth.ManualEntryKey);
        // The label is the external web root's host and port, with ':' escaped as %3A, followed by
        // the number.
        Assert.StartsWith("otpauth://totp/pbx.test.example%3A5001%3A" + ext.Number + "?secret=" + enrol.TwoFactorAuth.ManualEntryKey, enrol.TwoFactorAuth.QrCodeSetupUri);
        // Picks a code that is surely wrong now: 000000, or 111111 when 000000 happens to be the
        // current code.
        var bad = await Assert.ThrowsAsync<BadRequestException>(() => Login(ext.Number, "Secret-pw1", "000000" == Code(ext) ? "111111" : "000000"));
        Assert.Equal("WARNINGS.INVALID_SECURITY_CODE", bad.Message);
        // A wrong code leaves two-factor disabled.
        Assert.False(Reload(ext).Is2FAEnabled());

        var code = Code(ext);
        await Login(ext.Number, "Secret-pw1", code);
        Assert.True(Reload(ext).Is2FAEnabled());

        // enrolled: no code asks for one without set-up data; the same code again is refused
        var ask = await Assert.ThrowsAsync<SecurityCodeRequiredException>(() => Login(ext.Number, "Secret-pw1"));
        // Once two-factor is enabled, no set-up data is handed out again.
        Assert.Null(ask.TwoFactorAuth);
        // Reusing an accepted code is refused as InvalidPasswordException, not as the invalid-code
        // BadRequestException.
        await Assert.ThrowsAsync<InvalidPasswordException>(() => Login(ext.Number, "Secret-pw1", code));
        // The code for 30 seconds ahead belongs to the next time step, so it differs from the used
        // one, and it is accepted.
        await Login(ext.Number, "Secret-pw1", Code(ext, DateTime.UtcNow.AddSeconds(30)));
        // Two successful logins leave two refresh rows; the refused attempts stored none.
        Assert.Equal(2, (await RefreshTokens(ext.Number)).Count);
    }

    [Fact]
    public async Task Tampered_or_foreign_tokens_are_refused_and_older_refresh_tokens_still_unpack()
    {
        var ext = NewExtension();
        var result = await Login(ext.Number, "Secret-pw1");
        // Splits the JWT into its three dot-separated parts: header, payload and signature.
        var parts = result.AccessToken.Token.Split('.');
        // Replaces the number in the payload, so the original signature no longer matches it.
        var payload = Encoding.UTF8.GetString(Base64UrlEncoder.DecodeBytes(parts[1])).Replace(ext.Number, "40999999");
        var tampered = parts[0] + "." + Base64UrlEncoder.Encode(payload) + "." + parts[2];

        Assert.ThrowsAny<SecurityTokenException>(() => ValidateAccess(tampered));
        // a refresh token is not an access token (audience)
        Assert.ThrowsAny<SecurityTokenException>(() => ValidateAccess(result.RefreshToken));
        using var scope = Scope();
        var tokens = Resolve<IJwtTokenService>(scope);
        var refreshParts = result.RefreshToken.Split('.');
        // Combines the refresh token's header and payload with the access token's signature.
        Assert.False(tokens.TryUnpackToken(refreshParts[0] + "." + refreshParts[1] + "." + parts[2], out _));
        Assert.False(tokens.TryUnpackToken("not-a-token", out _));

        // Built directly from a name and an id, this token unpacks with version 0 and those two
        // values.
        var legacy = tokens.BuildRefreshToken(ext.Number, "last-updated-1");
        Assert.True(tokens.TryUnpackToken(legacy, out var claim));
        Assert.Equal((ext.Number, "last-updated-1", 0), (claim.Name, claim.Id, claim.Version));
        // Replacing the last four characters alters the signature, so unpacking fails.
        Assert.False(tokens.TryUnpackToken(legacy[..^4] + "AAAA", out _));
    }

    [Fact]
    public async Task Access_token_lifetime_follows_the_setting_and_can_only_be_shortened()
    {
        // Set to 30 for this test only; the base class restores the old value.
        SetParameter(JwtTokenService.JwtAccessExpirationMinutes, "30");
        using var scope = Scope();
        var tokens = Resolve<IJwtTokenService>(scope);
        Claim[] claims = [new Claim(ClaimTypes.Name, "40" + Tag)];

        Assert.Equal(30, (await tokens.BuildAccessToken(scope.ServiceProvider, claims)).ExpiresInMinutes);
        // A requested lifetime shorter than the setting is used as given.
        Assert.Equal(15, (await tokens.BuildAccessToken(scope.ServiceProvider, claims, 15)).ExpiresInMinutes);
        var longer = await tokens.BuildAccessToken(scope.ServiceProvider, claims, 90);
        // A longer request is capped at the setting, so 90 gives 30.
        Assert.Equal(30, longer.ExpiresInMinutes);
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(longer.Token);
        // The token's own validity span matches the minutes returned.
        Assert.Equal(TimeSpan.FromMinutes(30), jwt.ValidTo - jwt.ValidFrom);
        // ES256 is the algorithm the host sets in JwtOptions.
        Assert.Equal("ES256", jwt.Header.Alg);
    }
}
