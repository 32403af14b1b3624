/*
 * Turns an API key into a caller identity. Authenticate hashes the key and compares the hash with
 * the configured hash. Only a match yields an ApiUser, always an admin with empty extension and
 * email. The meeting controllers read IsAdmin and Extension from this ApiUser to decide which
 * meetings the caller may see.
 */
using CustomMessages;
using GenericUtilsNet;
using NLog;

namespace WebMeetingBridge
{
    public class ApiUser
    {
        public string ApiKey { get; private set; }
        public bool IsAdmin { get; private set; }
        public bool IsUser { get; private set; }
        public string Extension { get; private set; }
        public string Email { get; private set; }


        private ApiUser(string apiKey, bool isAdmin, bool isUser, string extension, string email)
        {
            ApiKey = apiKey;
            IsAdmin = isAdmin;
            IsUser = isUser;
            Extension = extension;
            Email = email;
        }

        public static ApiUser Authenticate(string apiKey)
        {
            // Empty keys and keys over 64 characters are rejected before any hashing is done.
            if (string.IsNullOrEmpty(apiKey) || apiKey.Length > 64)
            {
                throw new ApiAuthenticationException("Invalid API Key");
            }

            string hk = SecurityUtils.GetBasicAPIKeyHash(apiKey);
            // The configured value is compared against the hash of the key, not the raw key. A
            // match yields an admin with an empty Extension, and the controllers let such a caller
            // reach every meeting.
            if (hk == McuRouter.Config.ApiKey)
            {
                return new ApiUser(apiKey, true, false, "", "");
            }

            throw new ApiAuthenticationException("API Authentication Failed");
        }
    }


}
