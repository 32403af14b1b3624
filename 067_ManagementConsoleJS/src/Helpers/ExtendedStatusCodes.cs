/*
 * HTTP status codes used by the console, including two nonstandard codes beyond 429.
 */
namespace ManagementConsoleJS.Helpers
{
    public static class ExtendedStatusCodes
    {
        public const int Status429TooManyRequests = 429;
        public const int Status523UserMessage = 523;
        public const int Status527WarningMessage = 527;
    }
}
