/*
 * Handles anonymous sign-in to the management console through two POST endpoints. Both call
 * ILoginService.Login, report the outcome to IFailedLoginService and store the returned refresh
 * token on the HTTP context. Support signs a user in from a packed help token with no password,
 * and first adds the caller's IP to the phone system's whitelist if it is not already listed.
 * GetAccessToken signs in with a username, password and optional security code, and returns the
 * token pair in the response body. Login failures are reported to the failed-login service, while
 * unexpected exceptions are only logged.
 */
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Exceptions;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.Authorization.Models;
using ExtensionUtils;
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Services;
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI;
using XAPI.Services;
using ConfigurationManagementModel;

namespace ManagementConsoleJS.Controllers
{
    /// <summary>
    /// Anonymous access is allowed for the whole controller, so each request depends on the
    /// LoginRestrictionFilterAttribute service filter, resolved from dependency injection, running
    /// before the action.
    /// </summary>
    [AllowAnonymous]
    [ElectronCorsPolicy]
    [Route("webclient/api/[controller]")]
    [ServiceFilter(typeof(LoginRestrictionFilterAttribute))]
    [ApiExplorerSettings(GroupName = "web")]
    public class LoginController : Controller
    {
        private readonly ILoginService _loginService;
        /// <summary>
        /// Successes are reported here by remote IP, and failures by HttpContext together with an
        /// event source.
        /// </summary>
        private readonly IFailedLoginService _failedLogin;
        private readonly ILogger<LoginController> _logger;

        public LoginController(ILoginService loginService, IFailedLoginService authManager, ILogger<LoginController> logger)
        {
            _loginService = loginService;
            _failedLogin = authManager;
            _logger = logger;
        }

        [HttpPost("Support")]
        public async Task<IActionResult> Support(
            [FromBody, Required] string token,
            [FromServices] IPhoneSystem phoneSystem,
            [FromServices] IWhitelistService whitelistService,
            [FromServices] IRequestHelpService requestHelpService,
            CancellationToken cancellationToken)
        {
            ValueTuple<string, DateTimeOffset>? param = null;
            // The token yields a username and a time value. If it cannot be unpacked, the attempt
            // is still counted as a failed login.
            if (!requestHelpService.TryUnpackToken(token, out param))
            {
                _failedLogin.LoginFailure(HttpContext, SOLLAVEXEventSource.LogonFailedMgmt);
                return BadRequest("Invalid or expired token");
            }

            try
            {
                var remoteIp = HttpContext.GetRemoteIp();

                // IPAddress.Parse throws on a malformed address; that exception reaches the
                // general catch and produces a 500 Problem rather than a counted failure.
                if (!whitelistService.IsWhitelisted(System.Net.IPAddress.Parse(remoteIp)))
                {
                    var ipWhitelist = CustomProperties.GetIpWhitelist(phoneSystem);
                    // The whitelist is rewritten as the existing entries plus the caller's
                    // address, so an address is appended only when it is not already whitelisted.
                    CustomProperties.SetIpWhitelist(phoneSystem, [.. ipWhitelist, remoteIp]);
                }

                // Only the username is set, and the token's time value goes in as the third
                // argument, so this sign-in carries no password or security code.
                var result = await _loginService.Login(
                                HttpContext,
                                new Login() { Username = param.Value.Item1 },
                                param.Value.Item2,
                                cancellationToken);

                _failedLogin.LoginSuccessfull(remoteIp);

                // The refresh token is set on the context before the 204 reply; the access token
                // is not returned by this endpoint.
                HttpContext.SetRefreshToken(result);

                return NoContent();
            }
            catch (LoginException ex)
            {
                _logger.LogWarning("LoginException: {ExceptionMessage}", ex.Message);

                _failedLogin.LoginFailure(HttpContext, SOLLAVEXEventSource.LogonFailedMgmt);

                return BadRequest("Login error. Please contact administrator");
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception: {ExceptionMessage}", ex.Message);

                return Problem();
            }
        }

        /// <summary>
        /// Returns an access token for the caller and sets the cookies.
        /// </summary>
        [HttpPost("GetAccessToken")]
        [ProducesResponseType(typeof(AuthResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetAccessToken([FromBody, Required] LoginViewModel vm, CancellationToken cancellationToken)
        {
            // A LoginViewModel that fails its data-annotation validation gets a bare 400, and the
            // failed-login count is not touched.
            if (!ModelState.IsValid)
            {
                return StatusCode(400);
            }

            try
            {
                var result = await _loginService.Login(HttpContext, new Login() { Password = vm.Password, SecurityCode = vm.SecurityCode, Username = vm.Username }, cancellationToken: cancellationToken);

                _failedLogin.LoginSuccessfull(HttpContext.GetRemoteIp());

                HttpContext.SetRefreshToken(result);

                var response = new AuthResponse()
                {
                    Status = "AuthSuccess",
                    Token = new TokenResponse()
                    {
                        TokenType = "Bearer",
                        AccessToken = result.AccessToken.Token,
                        RefreshToken = result.RefreshToken,
                        ExpiresIn = result.AccessToken.ExpiresInMinutes
                    }
                };

                return Ok(response);
            }
            catch (BadRequestException ex)
            {
                // Like the two-factor case below, this exception is caught before LoginException
                // and is not counted as a failed login.
                return BadRequest(ex.Message);
            }
            catch (SecurityCodeRequiredException ex)
            {
                // A missing security code is not treated as an error: the client gets 200 with
                // status Required2FA and the TwoFactorAuth details, and can retry with
                // SecurityCode filled in.
                return Ok(new AuthResponse()
                {
                    Status = "Required2FA",
                    TwoFactorAuth = ex.TwoFactorAuth
                });
            }
            catch (LoginException ex)
            {
                _logger.LogWarning("LoginException: {ExceptionMessage}", ex.Message);

                _failedLogin.LoginFailure(HttpContext, SOLLAVEXEventSource.LogonFailedMgmt);

                // A login error here returns 401, whereas Support returns 400 for the same
                // exception.
                return StatusCode(401);
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception: {ExceptionMessage}", ex.Message);

                // Unexpected exceptions are logged by message only and are not counted as failed
                // logins.
                return StatusCode(500);
            }
        }
    }
}
