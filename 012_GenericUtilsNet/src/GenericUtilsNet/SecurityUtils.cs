using System;
using System.Security.Cryptography;
using System.Text;

namespace GenericUtilsNet
{
    public static class SecurityUtils
    {
        /// <summary>The stored form of an API key: SHA-256 of its UTF-8 bytes, lower case hex. Keys are compared by this hash only.</summary>
        public static string GetBasicAPIKeyHash(string apiKey)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey ?? string.Empty)));
        }

        /// <summary>A new random id (GUID, "D" format) for channels and subscriptions.</summary>
        public static string GenerateRandomGuid() => Guid.NewGuid().ToString("D");
    }
}
