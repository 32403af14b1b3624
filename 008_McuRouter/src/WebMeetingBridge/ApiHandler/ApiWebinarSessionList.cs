/*
 * Keeps a static in-memory table of webinar sessions keyed by token. All three operations take the
 * same one-slot SemaphoreSlim, which serializes access to the SortedDictionary and, unlike lock,
 * can be held across await. GetTokenAsync creates or refreshes entries, GetSession reads them and
 * CleanupExpiredSessionsAsync drops those past their expiry, so a session lasts only while its
 * token keeps being requested.
 */
using NLog;
using McuRouter;

namespace WebMeetingBridge.ApiHandler
{
    public static class ApiWebinarSessionList
    {
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        private static readonly SortedDictionary<string, ApiWebinarSession> SessionList = new SortedDictionary<string, ApiWebinarSession>();

        public static async Task<string> GetTokenAsync(string phpSessionId, string extension, string country, int maxparticipants)
        {
            var token = "";

            await semaphoreSlim.WaitAsync();
            try
            {
                // The key is deterministic: with PbxFqdn F, session abc and extension 101 it is
                // "F.abc.101", so the same session and extension always get the same token back
                // and an existing entry is refreshed, not replaced.
                token = Portal.PbxFqdn+"."+phpSessionId+"."+extension;

                if(SessionList.TryGetValue(token, out var session))
                {
                    session.SetExpiration();
                    session.UpdateParameters(country, maxparticipants);
                    return token;
                }

                // The token passed here is never empty, so CreateAsync takes its given-token
                // branch and does not call back into GetTokenAsync, which would wait forever on
                // the semaphore already held.
                var newSession = await ApiWebinarSession.CreateAsync(token, phpSessionId, extension, country, maxparticipants);

                SessionList[token] = newSession;

                MyLog.Info("Created new webinar token for phpsession="+phpSessionId+" extension="+extension);
            }
            catch (Exception e)
            {
                MyLog.Error("GetTokenAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return token;
        }

        public static async Task<ApiWebinarSession> GetSession(string sessionId, string clientIp)
        {
            ApiWebinarSession? session = null;

            await semaphoreSlim.WaitAsync();
            try
            {
                if(SessionList.TryGetValue(sessionId, out var sx))
                {
                    session = sx;
                }
            }
            catch (Exception e)
            {
                MyLog.Error("GetTokenAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            // Checked after the semaphore is released; a missing key, including one already
            // removed by cleanup, reaches the caller as an exception, and a found session is not
            // refreshed here.
            if (session == null)
                throw new Exception("Session expired. Please reload page. (2)");

            return session;
        }
        
        public static async Task CleanupExpiredSessionsAsync()
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                // Materialised with ToList before removing, since changing the dictionary while
                // enumerating it would throw.
                var expiredSessions = SessionList
                    .Where(s => s.Value.Expiration < DateTime.UtcNow)
                    .ToList();

                foreach (var expiredSession in expiredSessions)
                {
                    MyLog.Info("Session "+expiredSession.Key+" expired, removing");
                    SessionList.Remove(expiredSession.Key);
                }
            }
            catch (Exception e)
            {
                MyLog.Error("CleanupExpiredSessionsAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }
    }
}
