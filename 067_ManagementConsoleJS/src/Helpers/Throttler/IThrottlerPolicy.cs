/*
 * A throttling policy supplies a request count limit and a time window in seconds.
 */
namespace ManagementConsoleJS.Helpers.Throttler
{
    public interface IThrottlerPolicy
    {
        int MaxRequestCount { get; }
        int PerTimeInSeconds { get; }
    }
}
