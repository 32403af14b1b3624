/*
 * Resolves the phone client for an HTTP request. The session id comes from the MyPhoneSession
 * header, or from the cookie of the same name when cookies are allowed. If neither has one, a new
 * random id is made and, when cookies are allowed, sent back as a strict, HTTP-only cookie. The
 * client is looked up in HttpClientFactory first and then in the session cache; a new
 * session-backed client is created and cached only when both miss.
 */
using _BRIVOLIA.Authorization.Extensions;
using ExtensionUtils;
using Microsoft.AspNetCore.Http;
using MyPhoneServer;
using MyPhoneServer.Common;
using MyPhoneServer.Http;
using System.Linq;
using XAPI.Services;

namespace ManagementConsoleJS.MyPhone;

public static class MyPhoneSessionExtensions
{
    private const string MyPhoneCookieName = "MyPhoneSession";

    public static string GetSessionIdFromContext(this HttpContext context, bool allowCookie = true)
    {
        string MyPhoneSessionID = null;

        if (context.Request.Headers.TryGetValue(MyPhoneCookieName, out var myPhoneSessionHeader))
            MyPhoneSessionID = myPhoneSessionHeader.FirstOrDefault();

        if (allowCookie && string.IsNullOrWhiteSpace(MyPhoneSessionID))
        {
            MyPhoneSessionID = context.Request.Cookies[MyPhoneCookieName];
        }
        return MyPhoneSessionID;
    }

    private static string CreateCookie(this HttpContext context, string cookieName)
    {
        var MyPhoneSessionID = XAPI.Services.HttpContextExtensions.GenerateRandomGuid();

        // Secure is set only when the request came over HTTPS, so consoles on plain HTTP still
        // receive the cookie.
        CookieOptions option = new()
        {
            SameSite = SameSiteMode.Strict,
            HttpOnly = true,
            Secure = context.Request.IsHttps
        };

        context.Response.Cookies.Append(cookieName, MyPhoneSessionID, option);

        return MyPhoneSessionID;
    }

    public static IClient GetClient
    (
        this IMyPhoneSessionCache _sessionCache,
        IBlackListManager blackListManager,
        HttpContext context, bool allowCookie = true
    )
    {
        var MyPhoneSessionID = GetSessionIdFromContext(context, allowCookie);

        if (string.IsNullOrWhiteSpace(MyPhoneSessionID))
        {
            MyPhoneSessionID = allowCookie ? context.CreateCookie(MyPhoneCookieName) : XAPI.Services.HttpContextExtensions.GenerateRandomGuid();
        }

        var remoteIp = context.GetRemoteIp();

        var client = HttpClientFactory.GetClient(MyPhoneSessionID);
        client ??= _sessionCache.TryGet(MyPhoneSessionID);

        // The block check runs after the lookup, so an existing client for a blocked address is
        // disconnected, and the caller gets null.
        if (blackListManager.IsIpBlocked(remoteIp))
        {
            client?.Disconnect();
            return null;
        }

        if (client == null)
        {
            client = HttpClientFactory.CreateClient(new MyPhoneSession(_sessionCache, remoteIp, MyPhoneSessionID));
            _sessionCache.Set(MyPhoneSessionID, client);
        }

        return client;
    }
}
