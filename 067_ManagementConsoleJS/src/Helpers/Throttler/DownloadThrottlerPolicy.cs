/*
 * Fixed download throttle of 5 requests per 10 seconds. ToString prints these figures followed by
 * the full type name from object.ToString.
 */
namespace ManagementConsoleJS.Helpers.Throttler
{
    public class DownloadThrottlerPolicy : IThrottlerPolicy
    {
        public int MaxRequestCount
        {
            get
            {
                return 5;
            }
        }

        public int PerTimeInSeconds
        {
            get
            {
                return 10;
            }
        }

        public override string ToString()
        {
            return $"request: {MaxRequestCount} seconds: {PerTimeInSeconds} type: {base.ToString()}";
        }
    }
}
