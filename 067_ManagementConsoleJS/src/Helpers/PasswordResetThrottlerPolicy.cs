/*
 * Fixed throttle limit for password resets: at most 5 requests per 10-second period.
 */
using ManagementConsoleJS.Helpers.Throttler;

namespace ManagementConsoleJS.Helpers
{
    public class PasswordResetThrottlerPolicy: IThrottlerPolicy
    {
        public int MaxRequestCount {
            get {
                return 5;
            }
        }

        public int PerTimeInSeconds {
            get {
                return 10;
            }
        }
    }
}
