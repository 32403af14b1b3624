/*
 * Turns a Click2Talk session token into an opaque string and back. The token is serialized to JSON
 * and protected by ASP.NET Core Data Protection under a fixed purpose; reading reverses both
 * steps.
 */
using System.Diagnostics.CodeAnalysis;
using ManagementConsoleJS.Models;
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;

namespace ManagementConsoleJS.MyPhone.Click2Talk;

internal class Click2TalkSessionHandler : IClick2TalkSessionHandler
{
    private readonly IDataProtector _protector;

    public Click2TalkSessionHandler(IDataProtectionProvider provider)
    {
        // The purpose string isolates these payloads; changing it makes every token issued earlier
        // fail to unprotect.
        _protector = provider.CreateProtector("Click2Talk.V1");
    }

    public string Protect(Click2TalkSessionToken sessionToken)
    {
        return _protector.Protect(JsonConvert.SerializeObject(sessionToken));
    }

    /// <summary>
    /// A tampered, foreign or malformed token, or a payload of JSON null, yields false and a null
    /// token instead of throwing.
    /// </summary>
    public bool TryUnprotect(string token, [NotNullWhen(true)] out Click2TalkSessionToken sessionToken)
    {
        try
        {
            sessionToken = JsonConvert.DeserializeObject<Click2TalkSessionToken>(_protector.Unprotect(token));
            return sessionToken is not null;
        }
        catch
        {
            sessionToken = null;
            return false;
        }
    }
}
