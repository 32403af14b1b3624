/*
 * Validates a captcha token against an expected action asynchronously and looks up a site key per
 * client IP; TryGetSiteKeyForIP guarantees a non-null key when it returns true.
 */
using Microsoft.AspNetCore.Http;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace ManagementConsoleJS.Services
{
    public interface ICaptchaService
    {
        Task<bool> ValidateAsync(HttpContext httpContext, string token, string expectedAction, CancellationToken cancellationToken);
        bool TryGetSiteKeyForIP(string ip, [NotNullWhen(true)] out string? siteKey);
    }
}
