/*
 * Checks device logins for remote provisioning. Get takes a user and key either from the URL in
 * the form rps/user:key/... or from a Basic Authorization header. It checks the key against an
 * extension, or failing that against a multi-account device, and on success hands the user to
 * RpsActionResult. Every failure, whether a bad format, an unknown user, a wrong key or a thrown
 * exception, is recorded as a failed login and answered with 404. Only a success is recorded as
 * successful for the remote address.
 */
using System.IO;
using System.Linq;
using System.Text;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Exceptions;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.Provisioning;
using ExtensionUtils;
using ManagementConsoleJS.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using ManagementConsoleJS.Services;
using System;
using Microsoft.AspNetCore.Http;

namespace ManagementConsoleJS.Controllers;

[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("rps/{*catchall}")]
public class RpsController : Controller
{
    private IFailedLoginService _authManager;
    private IProvisioning _provisioning;
    private IPhoneSystem phoneSystem;
    private IRpsService _rpsService;
    private IMultiaccountDeviceRepository _fxsRepository;

    public RpsController(IFailedLoginService authManager, IProvisioning provisioning, IPhoneSystem phoneSystem,
        IRpsService rpsService, IMultiaccountDeviceRepository fxsRepository)
    {
        _authManager = authManager;
        _provisioning = provisioning;
        this.phoneSystem = phoneSystem;
        _rpsService = rpsService;
        _fxsRepository = fxsRepository;
    }

    [HttpGet]
    public IActionResult Get()
    {
        try
        {
            (var user, var key) = ExtractLoginInfo();

            var remoteAddress = HttpContext.GetRemoteIp();

            // Only a successful check records a success and returns the provisioning result; every
            // other path falls through to the failure below.
            if (Login(user, key))
            {
                _authManager.LoginSuccessfull(remoteAddress);
                return new RpsActionResult(user, _provisioning, remoteAddress);
            }
        }
        catch
        {
            // hide from rps client that user doesn't exist
        }

        // This is reached both when Login returns false and after any exception, so malformed
        // requests also count as failed logins.
        _authManager.LoginFailure(HttpContext, SOLLAVEXEventSource.SOLLAVEXConfig);

        return NotFound();
    }

    private (string, string) ExtractLoginInfo()
    {
        var uri = HttpContext.Request.Path.Value;
        if (uri == null)
        {
            throw new Exception("Can't extract path from RPS request URI");
        }

        // For example, /rps/101:abc/cfg.xml gives info "101:abc/cfg.xml", with the colon at 3 and
        // the slash at 7.
        var info = uri["/rps/".Length..];
        int colonIndex = info.IndexOf(':');
        int slashIndex = info.IndexOf('/');
        // URL credentials are used only when a colon comes before the first slash. A missing
        // colon, a colon after the slash, or no slash at all (slashIndex -1 makes colonIndex
        // greater) all fall back to the header.
        var isBadResponse = colonIndex == -1 || colonIndex > slashIndex;
        return isBadResponse ? DecodeAuthorizationHeader() : GetIDFromUrl(uri, info, colonIndex, slashIndex);
    }

    private static (string, string) GetIDFromUrl(string uri, string info, int colonIndex, int slashIndex)
    {
        // Continuing the example, user is "101" and key is "abc".
        string? user = info[..colonIndex];
        var key = info[(colonIndex + 1)..slashIndex];
        // For the user "dect" the real user comes from the requested file name:
        // /rps/dect:abc/CFGAB12.xml gives "cfgab12", and dropping the "cfg" prefix leaves "ab12".
        if (user.Equals("dect", StringComparison.OrdinalIgnoreCase))
        {
            user = Path.GetFileNameWithoutExtension(uri).ToLowerInvariant();
            if (user?.StartsWith("cfg", StringComparison.OrdinalIgnoreCase) == true)
            {
                user = user[3..];
            }
        }
        return (user ?? "", key);
    }

    private (string User, string Key) DecodeAuthorizationHeader()
    {
        StringValues authorizationHeaders = HttpContext.Request.Headers[HeaderNames.Authorization];

        if (authorizationHeaders.Count <= 0)
        {
            throw new LoginException("No authorization header.");
        }

        // Only the first header that starts with "Basic ", ignoring case, is used.
        string authorization = authorizationHeaders.FirstOrDefault((h) => h?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) ?? false)
            ?? throw new LoginException("No basic authentication header.");

        string credentialBase64 = authorization["Basic ".Length..];
        string? credential = null;
        try
        {
            // Any decoding failure becomes a LoginException, which Get turns into a recorded
            // failure and a 404.
            credential = Encoding.UTF8.GetString(Convert.FromBase64String(credentialBase64));
        }
        catch (Exception)
        {
            throw new LoginException("Invalid basic authentication header encoding.");
        }

        // The split is at the first colon, so the key may contain colons: "101:a:b" gives user
        // "101" and key "a:b".
        int index = credential.IndexOf(':');
        if (index == -1)
        {
            throw new LoginException("Invalid basic authentication header format.");
        }

        return (credential[..index], credential[(index + 1)..]);
    }

    private bool Login(string user, string key)
    {
        // Extensions are tried first; only when the number is not an Extension is the
        // multi-account device repository searched with the same string.
        using var dn = phoneSystem.GetDNByNumber(user);
        if (dn is Extension ext)
        {
            return _rpsService.CheckRpsAccessKey(ext, key);
        }

        var device = _fxsRepository.Find(user);
        if (device != null)
        {
            return _rpsService.CheckRpsAccessKey(device, key);
        }

        return false;
    }
}
