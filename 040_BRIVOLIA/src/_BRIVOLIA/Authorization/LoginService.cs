/*
 * Authenticates a web client login and returns an access token, an encoded refresh token and the
 * refresh token's expiry. Login maps an email to an extension number when exactly one extension
 * matches. It rejects unknown or web-disabled extensions, checks the password and, where
 * two-factor applies, a TOTP code that cannot be replayed within five minutes. It then stores a
 * refresh token, builds the access token from basic claims plus the extension's claims, audits the
 * login and encodes the refresh token. Logout revokes the token named by the caller's jti claim.
 */
using _BRIVOLIA.Authorization.Exceptions;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.Authorization.Models;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.UserData.TokenStorage;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using Google.Authenticator;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;
using SOLLAVEX.Configuration;
using Microsoft.AspNetCore.Http;

namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

class LoginService(IClaimsService claimsService, IMemoryCache memoryCache, TimeProvider timeProvider,
	IExtensionEmailUniqueService extensionByEmail, IPhoneSystem phoneSystem, IAuditLog auditLog, IAuditLogService _auditService,
	IJwtTokenService tokenService) : ILoginService
{
	/// <summary>
	/// Serialises the read-then-write in IsCodeReused, so two concurrent logins with the same code
	/// cannot both see it as unused.
	/// </summary>
	private readonly object _memSync = new();
	private static readonly TimeSpan CodeExpire = TimeSpan.FromMinutes(5);

	private void AuditLogin(Extension ext, string remoteIp)
	{
		if (_auditService.IsEnabled())
		{
			auditLog.Record(ext.Stringify(), remoteIp, AuditActionType.USER_WEB_LOGIN_OK, 1001, "Web Client");
		}
	}

	/// <summary>
	/// Returns true only when this code equals the last accepted code for the number and that entry
	/// has not expired. Otherwise it stores this code and returns false. Only one code per number
	/// is kept, and each new code overwrites the previous one.
	/// </summary>
	private bool IsCodeReused(string number, string code)
	{
		var keyName = "_security_code_" + number;
		lock (_memSync)
		{
			var reused = memoryCache.TryGetValue(keyName, out var codeObj) && codeObj is string codeStr && codeStr == code;
			if (!reused)
				memoryCache.Set(keyName, code, CodeExpire);
			return reused;
		}
	}
	public async Task<AuthenticationResult> Login(HttpContext context, Login login,
		DateTimeOffset? absoluteExpiry = null, CancellationToken cancellationToken = default)
	{
		var username = login.Username;
		if (string.IsNullOrEmpty(username))
			throw new Exception("Username invalid");

		// With no match or several matches, the username is used as given.
		var numbers = extensionByEmail.GetNumbersByEmail(username);
		if (numbers.Length == 1)
		{
			username = numbers[0];
		}

		var remoteIp = context.GetRemoteIp();
		using var dn = phoneSystem.GetDNByNumber(username);
		// Unknown or web-disabled users get the same exception as a wrong password, so callers
		// cannot tell these cases apart.
		if (dn is not Extension ext || !ext.GetAccessWebClient())
		{
			if (login.Password != null)
				phoneSystem.FakePasswordValidation(login.Password, SecretType.Password);
			throw new InvalidPasswordException(remoteIp);
		}

		// With a null password, every check below is skipped and tokens are issued straight away.
		if (login.Password != null)
		{
			if (!ext.ValidateUserPassword(phoneSystem, login.Password))
				throw new InvalidPasswordException(remoteIp);

			// Enrolment branch, where two-factor is required but not yet enabled. Without a code,
			// the exception carries the output of TOTP.Generate2FACode. A valid code enables
			// two-factor and saves the extension, so later logins take the branch below.
			if (ext.Is2FARequired() && !ext.Is2FAEnabled())
			{
				if (string.IsNullOrEmpty(login.SecurityCode))
				{
					throw new SecurityCodeRequiredException { TwoFactorAuth = TOTP.Generate2FACode(phoneSystem, ext) };
				}

				var pin = ext.GetPropertyValue("USER_SECRET_2FA");
				if (string.IsNullOrEmpty(pin))
				{
					throw new BadRequestException("WARNINGS.NO_SECRET_DEFINED");
				}

				// Because || short-circuits, the reuse check runs only after the PIN validates, so
				// rejected codes are never remembered.
				if (!new TwoFactorAuthenticator().ValidateTwoFactorPIN(pin, login.SecurityCode) ||
					IsCodeReused(username, login.SecurityCode))
				{
					throw new BadRequestException("WARNINGS.INVALID_SECURITY_CODE");
				}
				ext.Set2FAEnabled(true);
				ext.Save();
			}
			else if (ext.Is2FAEnabled())
			{
				if (string.IsNullOrEmpty(login.SecurityCode))
				{
					throw new SecurityCodeRequiredException();
				}

				var pin = ext.GetPropertyValue("USER_SECRET_2FA");
				if (string.IsNullOrEmpty(pin))
				{
					throw new BadRequestException("WARNINGS.NO_SECRET_DEFINED");
				}

				if (!new TwoFactorAuthenticator().ValidateTwoFactorPIN(pin, login.SecurityCode) ||
					IsCodeReused(username, login.SecurityCode))
				{
					// Unlike the enrolment branch, a bad code here is reported as an invalid
					// password.
					throw new InvalidPasswordException(remoteIp);
				}
			}
		}

		var refreshTokenService = context.RequestServices.GetRequiredService<IRefreshTokenService>();
		var tokenSource = new TokenSource(username, ext.GetName(), remoteIp, context.Request.Headers.UserAgent.ToString());
		RefreshToken refreshToken;
		// An explicit absolute expiry is passed together with the current time. Otherwise the
		// token service's default refresh lifetime applies.
		if (absoluteExpiry.HasValue)
		{
			refreshToken = await refreshTokenService.AddRefreshToken(tokenSource, timeProvider.GetUtcNow(), absoluteExpiry.Value, false, cancellationToken);
		}
		else
		{
			refreshToken = await refreshTokenService.AddRefreshToken(tokenSource, tokenService.RefreshTokenExpiry, false, cancellationToken);
		}

		var claims = Extensions.AuthenticationExtensions.GetBasicClaims(username, refreshToken.Token)
			.Union(claimsService.GetClaims(ext, new(remoteIp, "Webclient")));

		var accessToken = await tokenService.BuildAccessToken(context.RequestServices, claims.ToArray(), cancellationToken: cancellationToken);

		// Auditing follows the access token build, so a failure while building the token leaves no
		// audit entry.
		AuditLogin(ext, remoteIp);

		var encodedRefreshToken = await tokenService.BuildRefreshTokenV2(context.RequestServices, refreshToken, cancellationToken);

		return new AuthenticationResult(accessToken, encodedRefreshToken, refreshToken.Expires);
	}

	public async Task Logout(HttpContext context, CancellationToken cancellationToken)
	{
		// Without a jti claim nothing is revoked and the method returns normally.
		var jti = context.User.FindFirstValue("jti");
		if (jti != null)
		{
			var refreshTokenService = context.RequestServices.GetRequiredService<IRefreshTokenService>();
			await refreshTokenService.RevokeToken(jti, context.GetRemoteIp(), RevokeReason.User, cancellationToken);
		}
	}
}
