/*
 * Exercises the async signalling primitives and collection helpers of GenericUtilsNet.
 * AsyncAutoResetEvent hands each Set to one waiter in turn, keeps one signal when nobody waits,
 * and passes over cancelled waiters. AsyncManualResetEvent releases every waiter until Reset. The
 * collection tests pin order-free equality with duplicate counting, the first-wins rule of
 * ToIgnoreNonUniqueDictionary, and that AsyncParallelForEach runs its body once per item. Waits
 * are bounded by five seconds, so a missing release fails the test instead of hanging it.
 */
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part012;

public class AsyncAndCollectionTests
{
    [Fact]
    public async Task AutoResetEvent_ReleasesOneWaiterPerSet()
    {
        var ev = new AsyncAutoResetEvent();
        var first = ev.WaitAsync();
        var second = ev.WaitAsync();
        // One Set completes only the first waiter; the second stays pending until the next Set.
        ev.Set();
        await first.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(second.IsCompleted);
        ev.Set();
        await second.WaitAsync(TimeSpan.FromSeconds(5));

        ev.Set();                                    // no waiter: the signal is kept for the next one
        // The stored signal lets this wait complete synchronously, and the following one finds
        // nothing left.
        Assert.True(ev.WaitAsync().IsCompleted);
        Assert.False(ev.WaitAsync().IsCompleted);   // and used up
    }

    [Fact]
    public async Task AutoResetEvent_WaitIsCancelledByToken()
    {
        var ev = new AsyncAutoResetEvent();
        using var cts = new CancellationTokenSource();
        var wait = ev.WaitAsync(cts.Token);
        // Cancelling the token ends the pending wait with an OperationCanceledException.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
    }

    [Fact]
    public async Task AutoResetEvent_SetSkipsACancelledWaiter()
    {
        var ev = new AsyncAutoResetEvent();
        using var cts = new CancellationTokenSource();
        var cancelled = ev.WaitAsync(cts.Token);
        cts.Cancel();
        var live = ev.WaitAsync();
        // The cancelled waiter is still ahead in line, so this checks that Set passes over it
        // instead of spending the signal on it.
        ev.Set();                                    // goes to the waiter still waiting
        await live.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(cancelled.IsCanceled);
    }

    [Fact]
    public async Task ManualResetEvent_ReleasesAllUntilReset()
    {
        var ev = new AsyncManualResetEvent();
        var a = ev.WaitAsync();
        var b = ev.WaitAsync();
        ev.Set();
        await Task.WhenAll(a, b).WaitAsync(TimeSpan.FromSeconds(5));
        // While the event is set, new waits complete at once; after Reset they pend again.
        Assert.True(ev.WaitAsync().IsCompleted);
        ev.Reset();
        Assert.False(ev.WaitAsync().IsCompleted);
    }

    [Fact]
    public void CollectionHelpers()
    {
        Assert.True(CollectionEquals.EqualsInvariantOrder(new[] { 1, 2, 3 }, new[] { 3, 1, 2 }));
        Assert.False(CollectionEquals.EqualsInvariantOrder(new[] { 1, 2, 3 }, new[] { 1, 2, 4 }));
        // Different lengths are unequal even when one collection is contained in the other.
        Assert.False(CollectionEquals.EqualsInvariantOrder(new[] { "a" }, new[] { "a", "b" }));
        Assert.True(CollectionEquals.EqualsInvariantOrder(new[] { "A" }, new[] { "a" }, StringComparer.OrdinalIgnoreCase));
        Assert.True(CollectionEquals.EqualsInvariantOrder<int>(new HashSet<int> { 1, 2 }, new HashSet<int> { 2, 1 }));

        // The key "x" appears twice; the duplicate is dropped instead of throwing, so 3 pairs give
        // 2 entries.
        var dict = new[] { ("x", 1), ("y", 2), ("x", 3) }.ToIgnoreNonUniqueDictionary(p => p.Item1);
        Assert.Equal(2, dict.Count);
        Assert.Equal(1, dict["x"].Item2);            // the first of the duplicates stays
    }

    [Fact]
    public void CollectionEquals_CountsDuplicates()
    {
        // Both {1,1,2} and {1,2,2} hold only 1 and 2, so the helper must compare how often each
        // value occurs, not just membership.
        Assert.False(CollectionEquals.EqualsInvariantOrder(new[] { 1, 1, 2 }, new[] { 1, 2, 2 }));
        Assert.True(CollectionEquals.EqualsInvariantOrder(new[] { 1, 2, 1 }, new[] { 1, 1, 2 }));
    }

    [Fact]
    public async Task AsyncParallelForEach_RunsTheBodyForEveryItem()
    {
        var seen = new System.Collections.Concurrent.ConcurrentBag<int>();
        // Results go into a concurrent bag because up to four bodies run at once. They are sorted
        // before comparing.
        await Enumerable.Range(1, 50).AsyncParallelForEach(async i => { await Task.Yield(); seen.Add(i); }, maxDegreeOfParallelism: 4);
        Assert.Equal(Enumerable.Range(1, 50), seen.OrderBy(i => i));

        var sum = 0;
        // This call is not awaited, so the check on the next line relies on this synchronous-body
        // overload finishing all ten items before it returns; 1 + 2 + … + 10 = 55.
        Enumerable.Range(1, 10).AsyncParallelForEach(i => Interlocked.Add(ref sum, i));
        Assert.Equal(55, sum);
    }
}
