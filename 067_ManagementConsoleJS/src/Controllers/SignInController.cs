/*
 * Handles the sign-in round trip for the console. The Microsoft and Google endpoints run only
 * after their external scheme has authenticated the browser. They then leave that scheme, sign the
 * user in to an extension through the login service, store the refresh token and redirect. Both
 * share FinalRedirect, so a failed sign-in is only logged and the user still lands on the chosen
 * page. Two anonymous endpoints tell the login page which sign-in methods, captcha key and
 * branding to show.
 */
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.Authorization.Models;
using ConfigurationManagementModel;
using ExtensionUtils;
using Graph.Access.Configuration;
using Integration.Google;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.OpenIdConnect;
using ManagementConsoleJS.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;
using XAPI;

namespace ManagementConsoleJS.Controllers;

[ElectronCorsPolicy]
[ApiExplorerSettings(GroupName = "web")]
[Route("[controller]")]
public partial class SignInController : Controller
{
    private IMicrosoft365ConfigurationRepository _microsoft365Configuration;
    private IMicrosoftOpenIdConfigurationService _msConfiguration;
    private IGoogleConfigurationRepository
        _googleConfiguration;
    private IPhoneSystem _phoneSystem;
    private Microsoft.Extensions.Logging.ILogger<SignInController>
        _logger;
    public const string EntryPoint = "/";

    public SignInController(IMicrosoft365ConfigurationRepository microsoft365Configuration, 
        IMicrosoftOpenIdConfigurationService msConfiguration, IGoogleConfigurationRepository 
        googleConfiguration, IPhoneSystem phoneSystem, Microsoft.Extensions.Logging.ILogger<
        SignInController> logger)
    {
        _microsoft365Configuration = microsoft365Configuration;
        _msConfiguration = msConfiguration;
        _googleConfiguration = googleConfiguration;
        _phoneSystem = phoneSystem;
        _logger = logger;
    }
    /// <summary>
    /// Accepts only letters, digits, hyphens and underscores, so a meeting key can only ever form
    /// one path segment after /meet/.
    /// </summary>
    [GeneratedRegex("^[a-z0-9-_]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex meetingKey();

    /// <summary>
    /// Picks the landing page in priority order: a valid meeting key, then softphone provisioning,
    /// else home. For example, webmeeting "Team_1" gives /meet/Team_1, while "a/b" fails the
    /// pattern and falls through to the softphoneprov check.
    /// </summary>
    private RedirectResult FinalRedirect(string
        webmeeting, string softphoneprov)
    {
        if (!string.IsNullOrEmpty(webmeeting) && 
            meetingKey().IsMatch(webmeeting)) { return Redirect("/meet/" + 
            webmeeting); }
        // Any non-empty softphoneprov value counts; its content is never read.
        if (!string.IsNullOrEmpty(softphoneprov)) { return Redirect(
            "/#/apps?softphoneprov=true"); }
        return Redirect("/");
    }

    [ApiExplorerSettings(IgnoreApi = true)]
    [Microsoft.AspNetCore.Mvc.HttpGet("microsoft")]
    [Authorize(AuthenticationSchemes = "oidc")]
    public async Task<RedirectResult> Microsoft( 
        [FromServices] ILoginService loginService, [FromQuery] string
        webmeeting, [FromQuery] string softphoneprov, CancellationToken 
        cancellationToken)
    {
        try
        {
            // Signs out of the "OpenId" scheme before the extension sign-in; reaching this action
            // already requires authentication under "oidc".
            await HttpContext.SignOutAsync("OpenId");
            AuthenticationResult result = await loginService.SignInExtension(
                HttpContext, _msConfiguration, _phoneSystem, cancellationToken);
            HttpContext.SetRefreshToken(result);
        }
        catch (Exception err)
        {
            // Any failure in sign-out, sign-in or token storage is logged by message only, and the
            // user is still redirected, without a refresh token rather than with an error page.
            _logger.LogWarning("Exception: {ExceptionMessage}", 
                err.Message);
        }
        return FinalRedirect(webmeeting, softphoneprov);
    }

    [ApiExplorerSettings(IgnoreApi = true)]
    [Microsoft.AspNetCore.Mvc.HttpGet("google")]
    [Authorize(AuthenticationSchemes = "Google")]
    public async Task<RedirectResult> Google([FromServices] ILoginService loginService,
        [FromQuery] string webmeeting, [FromQuery] string softphoneprov,
        CancellationToken cancellationToken)
    {
        try
        {
            await HttpContext.SignOutAsync("OpenId-Google");
            // A Google identity is matched to an extension by its email address claim. A missing
            // claim is thrown so that it takes the same log-and-redirect path.
            string? email = HttpContext.User.FindFirstValue(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress");
            if (string.IsNullOrEmpty(email))
            {
                throw new Exception("Email is not found");
            }
            AuthenticationResult result = await loginService.SignInExtension(
                HttpContext, _googleConfiguration.OAuthConfiguration, email, _phoneSystem, cancellationToken);
            HttpContext.SetRefreshToken(result);
        }
        catch (Exception err)
        {
            _logger.LogWarning("Exception: {ExceptionMessage}", err.Message);
        }
        return FinalRedirect(webmeeting, softphoneprov);
    }

    [AllowAnonymous]
    [Microsoft.AspNetCore.Mvc.HttpGet("options")]
    [Produces("application/json")]
    public SignInOptions Options([FromServices] ICaptchaService captchaService)
    {
        // The return value is ignored; when no site key applies to the caller's IP,
        // ReCaptchaSiteKey stays null.
        captchaService.TryGetSiteKeyForIP(HttpContext.GetRemoteIp(), out string? result);
        // Microsoft sign-in availability depends on whether the phone system runs in multi-company
        // mode; Google availability takes no such input.
        return new SignInOptions
        {
            ReCaptchaSiteKey = result,
            IsMicrosotSignInAllowed = _microsoft365Configuration.IsWebclientSignInEnabled(_phoneSystem.IsMultiCompanyMode()),
            IsGoogleSignInAllowed = _googleConfiguration.IsWebclientSignInEnabled()
        };
    }

    [AllowAnonymous]
    [Microsoft.AspNetCore.Mvc.HttpGet("brandingOptions")]
    [Produces("application/json")]
    public BrandingOptions BrandingOptions([FromServices] QuareZa.ILicenseService licenseService)
    {
        // expired is true only when module info is returned and its Expired flag is false. When
        // GetModuleInfo returns null, the comparison is false and both branding URLs come back
        // null.
        bool expired = licenseService.GetModuleInfo(QuareZa.ModuleId.Branding)?
            .Expired == false;
        return new BrandingOptions
        {
            BrandUrl = expired ? _phoneSystem.GetProperty<string>(GenericUtilsNet.ParameterDefinitions
                .BrandUrl) : null,
            BrandingImageUrl = expired ? _BRIVOLIA.ExtensionUtils.BrandingUtils
                .GetBrandImageUrl(_phoneSystem.GetProperty<string>(GenericUtilsNet.ParameterDefinitions.BrandMainImage)) : null
        };
    }
}
