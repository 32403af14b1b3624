/*
 * Counts failed logins per remote IP and passes an IP to the blacklist once it reaches ten
 * failures inside a 30-minute window. Every call locks the dictionary and first removes entries
 * whose window has expired, so stale counts never pile up.
 */
using _BRIVOLIA.Authorization.Extensions;
using ExtensionUtils;
using Microsoft.AspNetCore.Http;

namespace ManagementConsoleJS.Services
{
    internal class FailedLoginService( IBlackListManager BlackList,  TimeProvider timeProvider) : IFailedLoginService
    {
        private const int FailedLoginCount = 10;

        private readonly Dictionary<string, LoginStat> Attempts = new Dictionary<string, LoginStat>();

        public void LoginSuccessfull( string ip )
        {
            lock (Attempts)
            {
                Cleanup();
            }
        }

        public void LoginFailure( HttpContext httpContext, SOLLAVEXEventSource source )
        {
            string ipAddress = httpContext.GetRemoteIp();
            lock (Attempts)
            {
                Cleanup();
                if (!Attempts.TryGetValue(ipAddress, out var entry))
                {
                    // The first failure creates an entry whose count starts at 1, so counts go 1,
                    // 2, ..., 10 and the block fires on the tenth failure, which is the ninth
                    // increment.
                    Attempts[ipAddress] = new LoginStat { LastAccess = timeProvider.GetUtcNow() };
                    return;
                }
                if (++entry.count >= FailedLoginCount)
                {
                    // With the entry removed, a later failure from the same IP starts a fresh
                    // count at 1.
                    Attempts.Remove(ipAddress);  // Remove the IP address from the list
                    BlackList.BlockIP(ipAddress, httpContext.Request.Headers.UserAgent.ToString(), "Blocked for too many failed authentications", source);  // Block the IP address
                }
            }
        }

        private void Cleanup()
        {
            var now = timeProvider.GetUtcNow();
            var toRemove = Attempts.Where(x => x.Value.Expired(now)).
                Select(x => x.Key).
                ToList();
            foreach (string key in toRemove)
                Attempts.Remove(key);
        }
    }

    internal class LoginStat
    {
        public bool Expired( DateTimeOffset now )
        {
            // Measured from LastAccess, which is set when the entry is created, so
            // an entry expires 30 minutes after that point.
            return now - LastAccess >= CleanupTimeout;
        }

        public DateTimeOffset LastAccess = DateTimeOffset.UtcNow;
        public int count = 1;
        private static readonly TimeSpan CleanupTimeout = TimeSpan.FromMinutes(30);
    }
}
