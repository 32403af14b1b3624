/*
 * Records failed logins from the request context and event source, and successful logins by IP
 * address.
 */
using Microsoft.AspNetCore.Http;
using ExtensionUtils;

namespace ManagementConsoleJS.Services
{
    public interface IFailedLoginService
    {
        void LoginFailure(HttpContext httpContext, SOLLAVEXEventSource source);
        void LoginSuccessfull(string ip);
    }
}
