/*
 * An anonymous, throttled password reset request. It checks the captcha answer for the
 * "restore_password" action, then asks the reset email service to mail the user, passing the
 * caller's remote IP.
 */
using System.ComponentModel.DataAnnotations;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Helpers;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Services;

namespace ManagementConsoleJS.Controllers;

[TypeFilter(typeof(ThrottleFilterAttribute), Arguments = new object[] { typeof(PasswordResetThrottlerPolicy) })]
[ApiExplorerSettings(GroupName = "web")]
[Route("[controller]")]
[AllowAnonymous]
public class ForgetController : Controller
{
    [HttpPost]
    public async Task<IActionResult> RestorePassword([FromServices] IResetEmailService passwordService,
        [Required, FromBody] RestorePassword restorePassword, 
        [FromServices] ICaptchaService captchaService,
        CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        try
        {
            // Only a captcha answer that is checked and rejected gives 400. An exception thrown by
            // the check itself falls into the catch and ends in 204.
            var result = await captchaService.ValidateAsync(HttpContext, restorePassword.ReCaptchaResponse, "restore_password", cancellationToken);
            if (!result)
            {
                return BadRequest("WARNINGS.XAPI.CAPTCHA_ERROR");
            }
            await passwordService.SendResetPasswordEmail(restorePassword.Username, HttpContext.GetRemoteIp(),
                cancellationToken);
        }
        catch
        {
            // suppress exceptions like login failure, user is not admin, etc.
        }

        // Every path that passes model validation and the captcha ends here, including thrown
        // errors, so the reply is the same whether or not an email was sent.
        return NoContent();
    }
}
