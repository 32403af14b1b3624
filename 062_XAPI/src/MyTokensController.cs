/*
 * Lists and revokes the refresh tokens of the signed-in user, using the identity name as the key
 * for the token store. Both actions reject a missing identity or an empty name with 400 before the
 * service is touched.
 */
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.UserData.TokenStorage;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.OData.Query;
using System;
using System.Security.Principal;
using Microsoft.AspNetCore.OData.Routing;
using System.ComponentModel.DataAnnotations;
using System.Net.Mime;
using XAPI.Models;
using System.Threading;
using System.Threading.Tasks;
using XAPI.Extensions;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "MyUser")]
    public class MyTokensController(IRefreshTokenService refreshTokenService) : ODataController
    {
        private readonly IRefreshTokenService tokenService = refreshTokenService;

        [EnableQuery]
        public IActionResult Get()
        {
            var principal = HttpContext.User.Identity;
            if (principal == null)
                return BadRequest("Invalid principal");

            if (string.IsNullOrEmpty(principal.Name))
                return BadRequest("Invalid principal");

            return Ok(this.tokenService.GetTokens(principal.Name));
        }

        [HttpPost]
        public async Task<IActionResult> RevokeToken([Required] int key, CancellationToken cancellationToken)
        {
            var principal = HttpContext.User.Identity;
            if (principal == null)
                return BadRequest("Invalid principal");

            if (string.IsNullOrEmpty(principal.Name))
                return BadRequest("Invalid principal");

            // The caller's own tokens are passed as the set in which key is looked for, together
            // with the remote IP and the cancellation token. A returned count of zero or less
            // becomes 404, and anything higher becomes 204.
            return await this.tokenService.RevokeToken(
                this.tokenService.GetTokens(principal.Name), 
                key, 
                HttpContext.GetRemoteIp(), 
                cancellationToken) <= 0
                ? NotFound() : NoContent();
        }
    }
}
