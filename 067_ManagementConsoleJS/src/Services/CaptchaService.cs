/*
 * Validates reCAPTCHA tokens only for callers treated as external while captcha is enabled; every
 * other caller passes without a token. A token judged unsafe is recorded as a failed login, and a
 * site key is handed out only where a challenge applies.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using Integration.Google;
using Integration.Google.Workspace;
using Microsoft.AspNetCore.Http;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ManagementConsoleJS.Services;

internal sealed class CaptchaService(IGoogleConfigurationRepository configurationRepository, IRecaptchaService recaptchaService, IFailedLoginService failedLoginService, IWhitelistService whitelistService) : ICaptchaService
{
    /// <summary>
    /// IPAddress.Parse throws on a malformed address, but the enabled flag is checked first, so
    /// with captcha disabled no parsing happens.
    /// </summary>
    bool IsRequiredForIP(string ip) => configurationRepository.Configuration.RecaptchaConfiguration.IsEnabled && whitelistService.IsExternal(IPAddress.Parse(ip));

    public async Task<bool> ValidateAsync(HttpContext httpContext, string token, string expectedAction, CancellationToken cancellationToken)
    {
        if (!IsRequiredForIP(httpContext.GetRemoteIp()))
            return true;

        // A missing or empty token fails without calling the validation service.
        if (string.IsNullOrEmpty(token))
            return false;

        switch(await recaptchaService.ValidateAsync(token, expectedAction, cancellationToken))
        {
            case CaptchaStatus.Valid:
                return true;
            // Only Unsafe counts as a login failure; any other status except Ok just returns
            // false.
            case CaptchaStatus.Invalid:
                failedLoginService.LoginFailure(httpContext, SOLLAVEXEventSource.CaptchaValidation);
                return false;
            default: return false;
        }
    }

    public bool TryGetSiteKeyForIP(string ip, [NotNullWhen(true)] out string siteKey)
    {
        if (!IsRequiredForIP(ip))
        {
            siteKey = null;
            return false;
        }

        var captchaSettings = configurationRepository.Configuration.RecaptchaConfiguration;

        siteKey = captchaSettings.SiteKey;

        // A required captcha with an empty site key still returns false, so callers never get an
        // empty key.
        return !string.IsNullOrEmpty(siteKey);
    }
}
