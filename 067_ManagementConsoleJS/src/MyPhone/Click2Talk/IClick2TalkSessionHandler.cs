/*
 * Turns a session token into a protected string and back; NotNullWhen tells the compiler the
 * output token is non-null whenever TryUnprotect returns true.
 */
using ManagementConsoleJS.Models;
using System.Diagnostics.CodeAnalysis;

namespace ManagementConsoleJS.MyPhone.Click2Talk
{
    public interface IClick2TalkSessionHandler
    {
        string Protect(Click2TalkSessionToken sessionToken);
        bool TryUnprotect(string token, [NotNullWhen(true)] out Click2TalkSessionToken? sessionToken);
    }
}
