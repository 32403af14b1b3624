/*
 * Resets a user's password from a reset link key. Validate lets a client check a key and learn
 * which username it belongs to. Post checks the key again, tests the new password against
 * PasswordGenerator's rules and sets it on the matching extension. Both actions are anonymous and
 * throttled with PasswordResetThrottlerPolicy, so the key is the only credential.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.UserData;
using ExtensionUtils.Passwords;
using GenericUtilsNet;
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Helpers;
using ManagementConsoleJS.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Controllers;

[AllowAnonymous]
[Route("[controller]")]
[TypeFilter(typeof(ThrottleFilterAttribute), Arguments = new[] { typeof(PasswordResetThrottlerPolicy) })]
[ApiExplorerSettings(GroupName = "web")]
public class ResetController : Controller
{
    private IResetPasswordLinkService myPasswordService;

    public ResetController(IResetPasswordLinkService passwordService)
    {
        myPasswordService = passwordService;
    }

    [HttpPost("[action]")]
    public IActionResult Validate([FromBody, Required] string key)
    {
        string username;
        // If model binding failed, the key is not checked; an invalid key also returns 400, with
        // ModelState carrying no error for it.
        if (!ModelState.IsValid || !myPasswordService.TryGetUserNameFromKey(key, out username))
        {
            return BadRequest(ModelState);
        }
        // The username is returned as a JSON string, for example "101".
        return new JsonResult(username);
    }

    [HttpPost]
    public async Task<IActionResult> Post([FromForm, Required] ResetPassword resetPassword, [FromServices] IChangePasswordService changePasswordService
        , [FromServices] IPhoneSystem phoneSystem, CancellationToken cancellationToken)
    {
        string username;
        // The key is checked again on every post, because nothing links this request to an earlier
        // Validate call.
        if (!ModelState.IsValid || !myPasswordService.TryGetUserNameFromKey(resetPassword.Key, out username))
        {
            return BadRequest(ModelState);
        }
        if (!PasswordGenerator.IsPasswordValid(resetPassword.NewPassword))
        {
            // The error is reported on NewPassword as a message key rather than as display text.
            ModelState.AddModelError("NewPassword", "WARNINGS.XAPI.INVALID_PASSWORD");
            return BadRequest(ModelState);
        }
        using var dn = phoneSystem.GetDNByNumber(username);
        if (dn is Extension ext)
        {
            // SetPassword receives the caller's IP, and only afterwards does Save persist the
            // extension.
            await changePasswordService.SetPassword(ext, resetPassword.NewPassword, HttpContext.GetRemoteIp(), cancellationToken);
            ext.Save();
        }
        else
        {
            // A key whose username is not an Extension gets 400 rather than 404.
            return BadRequest(ModelState);
        }

        return NoContent();
    }
}
