/*
 * Issues bearer tokens at connect/token and connect/{tenant}/token, choosing a flow by grant_type.
 * A client_credentials request takes its credentials from the form or from a Basic Authorization
 * header. It signs in either the customer portal, with tenant or admin claims, or a call-flow app
 * that has its API or call-control feature enabled, all under one semaphore from the login
 * restriction filter. A refresh_token request checks a v1 or v2 refresh token against the
 * extension it names and rebuilds that user's claims. Every success goes through
 * CreateTokenResponse, which gets the access token from the JWT service and wraps it in a
 * TokenResponse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using SOLLAVEX.Configuration;
using _BRIVOLIA.UserData.TokenStorage;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.Authorization.Models;
using XAPI.Services;
using QuareZa;
using ManagementConsoleJS.Models;
using XAPI;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using XAPI.Extensions;
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Services;
using ConfigurationManagementModel;

namespace ManagementConsoleJS.Controllers
{
    [AllowAnonymous]
    [ElectronCorsPolicy]
    [ApiExplorerSettings(GroupName = "web")]
    [Route("connect")]
    public partial class TokenController : Controller
    {
        private readonly IJwtTokenService tokenManager;
        private readonly IPhoneSystem phoneSystem;
        private readonly ILicenseService licenseService;
        private readonly IRefreshTokenService refreshTokenManager;
        private readonly IClaimsService claimsService;
        private readonly IFailedLoginService failedLoginService;
        private readonly ICallFlowAppLookup callFlowAppLookup;
        /// <summary>
        /// Only its semaphore is used here. It is held around the whole client credentials check,
        /// so those sign-ins run one at a time among callers that share this instance.
        /// </summary>
        private readonly LoginRestrictionFilterAttribute loginRestrictionFilter;

        public TokenController(
            IJwtTokenService tokenService,
            IPhoneSystem phoneSystem,
            ILicenseService licenseService,
            IRefreshTokenService refreshTokenService,
            IClaimsService claimsService,
            IFailedLoginService authManager, 
            ICallFlowAppLookup callFlowApplLookup, LoginRestrictionFilterAttribute loginRestrictionFilterAttribute)
        {
            this.tokenManager = tokenService;
            this.phoneSystem = phoneSystem;
            this.licenseService = licenseService;
            this.refreshTokenManager = refreshTokenService;
            this.claimsService = claimsService;
            failedLoginService = authManager;
            this.callFlowAppLookup = callFlowApplLookup;
            loginRestrictionFilter = loginRestrictionFilterAttribute;
        }

        /// <summary>
        /// Expects credentials already merged from the form and any Basic header; tenant is empty
        /// when reached through Token. Each secret check records a success or failure with the
        /// failed-login service, and every path that got past the wait releases the semaphore.
        /// </summary>
        private async Task<IActionResult> ClientCredentialsFlow(string client_id, string client_secret, string tenant, CancellationToken cancellationToken)
        {
            // A missing id or secret gets 400 before the semaphore is taken, so it counts as
            // neither a success nor a failure.
            if (string.IsNullOrEmpty(client_id) || string.IsNullOrEmpty(client_secret))
            {
                return BadRequest();
            }

            // The wait sits outside the try: if cancellation throws here, nothing was acquired and
            // the finally's Release does not run.
            await loginRestrictionFilter.semaphore.WaitAsync(cancellationToken);

            try
            {

                if (client_id == "customer-portal")
                {
                    if (!CustomerPortalSecurity.CheckPassword(phoneSystem, client_secret))
                    {
                        failedLoginService.LoginFailure(HttpContext, SOLLAVEXEventSource.Authentication);
                        return Unauthorized();
                    }

                    // Success is recorded as soon as the secret matches, so the multi-company and
                    // tenant checks below return 403 rather than counting as failed logins.
                    failedLoginService.LoginSuccessfull(HttpContext.GetRemoteIp());

                    if (!phoneSystem.IsMultiCompanyMode())
                    {
                        return Forbid();
                    }

                    var claims = new List<Claim> { new Claim(ClaimTypes.Name, client_id) };

                    if (!string.IsNullOrEmpty(tenant))
                    {
                        // The tenant route value is tried first as a DN number that must be a
                        // Group, then as a group name; if neither finds one the response is 403.
                        var tenantGroup = phoneSystem.GetDNByNumber(tenant) as SOLLAVEX.Configuration.Group ?? phoneSystem.GetGroupByName(tenant);

                        if (tenantGroup == null)
                        {
                            return Forbid();
                        }

                        claims.AddRange(tenantGroup.GetTenantGroupClaims());
                        // Disposed only after its claims have been copied into the list.
                        tenantGroup.Dispose();
                    }
                    else
                    {
                        claims.AddRange(AuthenticationExtensions.AdminAppClaims);

                        // Null module info makes the ?. expression null, which does not equal
                        // false. So only a present, unexpired user-provisioning module gives
                        // Apps.ReadWrite; a missing or expired one gives Apps.Read.
                        var rule = licenseService.GetModuleInfo(ModuleId.OperatorPanel_UserProvisioning)?.Expired == false;
                        claims.Add(new Claim(ClaimTypes.Role, rule ? "Apps.ReadWrite" : "Apps.Read"));
                    }

                    // Paid and Enterprise are separate checks, so a license that reports both
                    // flags adds both roles.
                    if (licenseService.IsProfessional)
                    {
                        claims.Add(new Claim(ClaimTypes.Role, "Paid"));
                    }

                    if (licenseService.IsEnterprise)
                    {
                        claims.Add(new Claim(ClaimTypes.Role, "Enterprise"));
                    }

                    // Portal tokens carry no refresh token and request 0 minutes, the same value
                    // the form default gives on the public actions.
                    return await CreateTokenResponse(claims, null, 0, cancellationToken);
                }

                RoutePoint app;
                // Any client_id other than the portal is looked up as a call-flow app; the using
                // disposes it when the method returns and tolerates a null lookup.
                using var disposable = app = callFlowAppLookup.GetApp(client_id);
                // An unknown app and a known app on a non-Enterprise license take the same branch.
                // Both then fall through to the failure record and 401 below, exactly like a wrong
                // secret.
                if (app == null || !licenseService.IsEnterprise)
                {
                    //for security
                    PasswordExtensions.FakePasswordValidation(phoneSystem, client_secret, SecretType.Generic);
                }
                else if (app != null && app.CheckPassword(phoneSystem, client_secret))
                {
                    failedLoginService.LoginSuccessfull(HttpContext.GetRemoteIp());

                    var controlCall = app.GetProperty(RoutePointProperties.CALL_CONTROL_ENABLED);
                    var callHistory = app.GetProperty(RoutePointProperties.XAPI_ENABLED);
                    
                    // An app with neither call control nor the API flag enabled authenticates but
                    // gets 403.
                    if (!controlCall && !callHistory)
                    {
                        return Forbid();
                    }

                    // The tick returned by the reset goes into the basic claims, and the last-used
                    // stamp is saved before the token is built.
                    var lastUpdatedTick = app.ResetUserLastUpdated();
                    app.SetProperty(RoutePointProperties.CF_LAST_USED, DateTimeOffset.UtcNow);
                    app.Save();

                    // Role mapping: App always, the claims service's claims only with the API
                    // flag, and CallFlowApp only with call control. For example, API on and call
                    // control off gives App plus the service's claims.
                    var claims = client_id.GetBasicClaims(lastUpdatedTick);
                    claims.Add(new Claim(ClaimTypes.Role, "App"));

                    if (callHistory)
                    {
                        var ip = HttpContext.GetRemoteIp();

                        claims.AddRange(claimsService.GetClaims(app, new TokenRequestContext(ip, client_id, null)));
                    }

                    if (controlCall)
                    {
                        claims.Add(new Claim(ClaimTypes.Role, "CallFlowApp"));
                    }

                    return await CreateTokenResponse(claims, null, 0, cancellationToken);
                }

                // Reached by an unknown app, a non-Enterprise license or a wrong secret.
                failedLoginService.LoginFailure(HttpContext, SOLLAVEXEventSource.Authentication);
                return Unauthorized();
            }
            finally
            {
                loginRestrictionFilter.semaphore.Release();
            }
        }

        /// <summary>
        /// Resolves the extension number from the token: the stored record for version 2, the Name
        /// claim otherwise. It then requires that DN to be an Extension with web client access and
        /// rebuilds the user's claims for the new access token. A token read from the request
        /// rather than the form is never echoed back in the response body.
        /// </summary>
        async Task<IActionResult> RefreshTokenFlow(string client_id,
            string scope,
            string refresh_token,
            int expires_in_minutes,
            CancellationToken cancellationToken)
        {
            bool isFromCookie = false;
            if (string.IsNullOrEmpty(refresh_token))
            {
                // With no form value the token is read from the request, and isFromCookie later
                // leaves it out of the response.
                refresh_token = Request.GetRefreshToken();
                isFromCookie = true;
            }
            
            if (!tokenManager.TryUnpackToken(refresh_token, out RefreshTokenClaim refreshTokenClaim))
            {
                return Unauthorized();
            }

            if (string.IsNullOrEmpty(refreshTokenClaim.Id))
            {
                return Unauthorized();
            }

            var id = refreshTokenClaim.Id;
            // Any version other than 2 follows the v1 rules below.
            var isVersion2 = refreshTokenClaim.Version == 2;
            RefreshToken refreshTokenEntity = null;

            string number;
            if (isVersion2)
            {
                // A version 2 token must match a stored, currently valid record, whose Username
                // supplies the extension number.
                refreshTokenEntity = await refreshTokenManager.GetValidTokenById(refreshTokenClaim.Id, cancellationToken);

                if (refreshTokenEntity == null)
                {
                    return Unauthorized();
                }

                number = refreshTokenEntity.Username;
            }
            else
            {
                if (string.IsNullOrEmpty(refreshTokenClaim.Name))
                {
                    return Unauthorized();
                }

                number = refreshTokenClaim.Name;
            }

            // Disposed when the method returns. For both versions, a DN that is not an Extension,
            // or one without web client access, gets 401.
            using var dn = phoneSystem.GetDNByNumber(number);
            
            if (dn is not Extension extension || !extension.GetAccessWebClient())
            {
                return Unauthorized();
            }

            //for v1 token only
            if (!isVersion2 && id != dn.GetLastUpdated())
            {
                // A v1 token's Id must equal the extension's current GetLastUpdated value, so once
                // that value changes every v1 token carrying the old one is refused.
                return Unauthorized();
            }

            string ip = HttpContext.GetRemoteIp();
            string userAgent = HttpContext.Request.Headers.UserAgent.ToString();
            
            if (refreshTokenEntity != null)
            {
                // With sliding expiration, the stored record's expiry moves to now plus
                // RefreshTokenExpiry and a new v2 token replaces refresh_token. Usage (extension
                // name, IP, user agent) is recorded either way.
                if (refreshTokenEntity.SlidingExpiration)
                {
                    refreshTokenEntity.Expires = DateTimeOffset.UtcNow.Add(tokenManager.RefreshTokenExpiry);
                    refresh_token = await tokenManager.BuildRefreshTokenV2(HttpContext.RequestServices, refreshTokenEntity, cancellationToken);
                }

                await refreshTokenManager.RecordUsage(refreshTokenEntity, extension.GetName(), ip, userAgent, cancellationToken);
            }
                
            // Basic claims carry the refresh token's Id alongside the extension number.
            var claims = AuthenticationExtensions.GetBasicClaims(number, id);
            claims.AddRange(claimsService.GetClaims(dn, new TokenRequestContext(ip, client_id, scope)));

            // Example: a form-supplied token with sliding expiration returns the rebuilt token;
            // the same token read from the request returns null in the body.
            return await CreateTokenResponse(claims, isFromCookie ? null : refresh_token, expires_in_minutes, cancellationToken);
        }
        
        [HttpPost("token")]
        [ProducesResponseType(typeof(TokenResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        public Task<IActionResult> Token(
            [FromForm] string client_id,
            [FromForm] string client_secret,
            [FromForm] string scope,
            [FromForm, Required] string grant_type,
            [FromForm] string refresh_token,
            [FromHeader(Name = "Authorization")] string authorizationHeader,
            CancellationToken cancellationToken,
            [FromForm] int expires_in_minutes = 0)
        {
            // The empty tenant sends portal sign-ins from this route down the admin-claims branch.
            return TenantToken(string.Empty, client_id, client_secret, scope, grant_type, refresh_token, authorizationHeader, cancellationToken, expires_in_minutes);
        }
        
        [HttpPost("{tenant}/token")]
        [ProducesResponseType(typeof(TokenResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        public async Task<IActionResult> TenantToken(
            [FromRoute] string tenant,
            [FromForm] string client_id,
            [FromForm] string client_secret,
            [FromForm] string scope,
            [FromForm, Required] string grant_type,
            [FromForm] string refresh_token,
            [FromHeader(Name = "Authorization")] string authorizationHeader,
            CancellationToken cancellationToken,
            [FromForm] int expires_in_minutes = 0)
        {
            // grant_type is matched exactly and case-sensitively; any other value is 400.
            if (grant_type == "refresh_token")
            {
                return await RefreshTokenFlow(client_id, scope, refresh_token, expires_in_minutes, cancellationToken);
            }
            else if (grant_type == "client_credentials")
            {
                // A non-empty Authorization header overrides the form credentials. If it is
                // present but not parseable Basic credentials, the request is 400.
                if (!string.IsNullOrEmpty(authorizationHeader))
                {
                    var parameters = ParseBasicAuthenthication(authorizationHeader);

                    if (parameters.HasValue && parameters.Value.client_id != null && parameters.Value.client_secret != null)
                    {
                        client_id = parameters.Value.client_id;
                        client_secret = parameters.Value.client_secret;
                    }
                    else
                    {
                        return this.BadRequest();
                    }
                }

                return await ClientCredentialsFlow(client_id, client_secret, tenant, cancellationToken);
            }
            else
            {
                return BadRequest();
            }
        }

        
        /// <summary>
        /// Copies the claims into an array for the token service; ExpiresIn carries the service's
        /// ExpiresInMinutes value.
        /// </summary>
        private async Task<JsonResult> CreateTokenResponse(List<Claim> claims, string refreshToken = null, int expires_in_minutes = 0, CancellationToken cancellationToken = default)
        {
            var token = await tokenManager.BuildAccessToken(HttpContext.RequestServices, [.. claims], expires_in_minutes, cancellationToken);

            return Json(new TokenResponse
            {
                TokenType = "Bearer",
                RefreshToken = refreshToken,
                AccessToken = token.Token,
                ExpiresIn = token.ExpiresInMinutes,
            });
        }

        /// <summary>
        /// Returns null when the regex does not match, the payload is not valid Base64, or the
        /// decoded text has no colon. Splitting with a limit of 2 keeps later colons in the secret:
        /// decoded text app:a:b gives id app and secret a:b, and a leading colon gives an empty id,
        /// which the credentials flow rejects.
        /// </summary>
        private static (string client_id, string client_secret)? ParseBasicAuthenthication(string authorizationHeader)
        {
            var authRegex = BasicAuthRegex();
            if (!authRegex.IsMatch(authorizationHeader)) return null;

            string credentials;
            try
            {
                // For a header of Basic, a space and a payload, replacing the match with group 1
                // leaves just the payload, which is Base64-decoded and read as UTF-8.
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authRegex.Replace(authorizationHeader, "$1")));
            }
            catch (FormatException)
            {
                return null;
            }
            var parts = credentials.Split(Convert.ToChar(":"), 2, StringSplitOptions.None);

            if (parts.Length != 2) return null;

            return (parts[0], parts[1]);
        }

        [GeneratedRegex("Basic (.*)")]
        private static partial Regex BasicAuthRegex();
    }
}
