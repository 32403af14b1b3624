/*
 * Turns a file path into a signed, expiring token and back, using ASP.NET Core Data Protection.
 */
using Microsoft.AspNetCore.DataProtection;
using System;

namespace _BRIVOLIA.ExtensionUtils.ExternalLinks
{
    internal class RecordingExternalLinkService : IRecordingExternalLinkService
    {
        private readonly ITimeLimitedDataProtector _protector;

        public RecordingExternalLinkService(IDataProtectionProvider protectionProvider)
        {
            // The "Recording.V1" purpose isolates these tokens; changing it makes every issued
            // token unreadable.
            _protector = protectionProvider.CreateProtector("Recording.V1").ToTimeLimitedDataProtector();
        }

        public string GetTokenFromFile(string filePath, TimeSpan validFor)
        {
            return _protector.Protect(filePath, validFor);
        }

        public string GetFileFromToken(string token)
        {
            // Unprotect throws when the token is expired, altered or made for another purpose.
            return _protector.Unprotect(token);
        }
    }
}
