/*
 * Counts the heavy database queries (reports, views, logs) running at once, so that
 * ConcurrencyRateLimiting can refuse a new one while the limit is reached. One instance serves the
 * whole process.
 */
namespace XAPI.Filters;

public sealed class ConcurrencyRateService
{
    /// <summary>How many such queries may run at once.</summary>
    public const int MaxConcurrentRequests = 4;

    private int running;

    /// <summary>Takes a slot; false when all slots are taken.</summary>
    public bool TryEnter()
    {
        if (Interlocked.Increment(ref running) <= MaxConcurrentRequests)
            return true;
        Interlocked.Decrement(ref running);
        return false;
    }

    /// <summary>Gives a slot back.</summary>
    public void Exit() => Interlocked.Decrement(ref running);
}
