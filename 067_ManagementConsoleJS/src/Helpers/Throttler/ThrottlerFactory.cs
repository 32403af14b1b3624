/*
 * Delegate that builds a Throttler for a given policy, typed to that policy class.
 */
namespace ManagementConsoleJS.Helpers.Throttler
{
    public delegate Throttler<T> ThrottlerFactory<T>(T policy) where T : IThrottlerPolicy;
}
