/*
 * Lists refresh tokens for administrators and lets global administrators revoke one by key. The
 * caller's remote IP is passed along with the revocation.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.Threading;
using System.Threading.Tasks;
using XAPI.Extensions;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.UserData.TokenStorage;
using Microsoft.AspNetCore.OData.Query;
using System.ComponentModel.DataAnnotations;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class SecurityTokensController : ODataController
    {
        private readonly IRefreshTokenService _refreshTokenService;

        public SecurityTokensController(IRefreshTokenService refreshTokenService)
        {
            _refreshTokenService = refreshTokenService;
        }

        /// <summary>
        /// EnableQuery applies the request's OData query options to the list GetTokens returns.
        /// </summary>
        [EnableQuery]
        public IActionResult Get()
        {
            return Ok(_refreshTokenService.GetTokens());
        }

        [Authorize(Policy = "X.GlobalAdmin")]
        [HttpPost]
        public async Task<IActionResult> RevokeToken([Required]int key, CancellationToken cancellationToken)
        {
            // The full token set from GetTokens is passed along with the key. A result of zero or
            // less is answered with 404.
            if (await _refreshTokenService.RevokeToken(_refreshTokenService.GetTokens(), key, HttpContext.GetRemoteIp(), cancellationToken) <= 0)
            {
                return NotFound();
            }
            return NoContent();
        }
    }
}
