/*
 * Holds one webinar session: its token, caller details and an expiry one hour after creation or
 * the last refresh. Instances come only from CreateAsync, which either takes the given token or
 * asks ApiWebinarSessionList for one.
 */
using Microsoft.Extensions.Caching.Memory;

namespace WebMeetingBridge.ApiHandler
{
    public class ApiWebinarSession
    {
        public string PhpSessionId { get; private set; }
        public string SessionToken { get; private set; }
        public string Extension { get; private set; }
        public string Country { get; private set; }
        public int? MaxParticipants { get; private set; }
        public DateTime Expiration { get; private set; }

        private ApiWebinarSession(string phpSessionId = "", string extension="", string country="", int maxparticipants=0)
        {
            PhpSessionId = phpSessionId;
            Extension = extension;
            Country = country;
            MaxParticipants = maxparticipants;
            SetExpiration();
        }

        public static async Task<ApiWebinarSession> CreateAsync(string? token, string? phpSessionId, string extension, string country, int maxparticipants)
        {
            var instance = new ApiWebinarSession(phpSessionId, extension, country, maxparticipants);

            // With no token, GetTokenAsync builds and stores its own session object under the new
            // key, so the instance returned here shares only the token with the stored one, and
            // later refreshes through the list do not touch it.
            if (string.IsNullOrEmpty(token))
            {
                instance.SessionToken = await ApiWebinarSessionList.GetTokenAsync(phpSessionId, extension, country, maxparticipants);
            }
            else
            {
                instance.SessionToken = token;
            }

            return instance;
        }

        /// <summary>
        /// Sliding expiry: each call moves Expiration to one hour from now in UTC, which
        /// CleanupExpiredSessionsAsync compares against.
        /// </summary>
        public void SetExpiration()
        {
            Expiration = DateTime.UtcNow.AddHours(1);
        }

        public void UpdateParameters(string country, int maxparticipants)
        {
            Country = country;
            MaxParticipants = maxparticipants;
        }
    }
}
