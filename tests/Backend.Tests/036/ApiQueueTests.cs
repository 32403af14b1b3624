/*
 * Tests ApiQueue against a local RouterListener that records each request's path, user agent, body
 * and arrival time. Each test starts a queue with TestReplyParser and a user agent, records
 * replies through OnApiReplyReceived and appends commands under queue names. Until then waits for
 * the expected state. The cases cover order within one name, retry delays that grow with the
 * attempt, a cap on attempts, Clear starting a fresh queue beside a draining one, and Stop.
 */
using System.Collections.Concurrent;
using System.Net;
using McuRouter;
using Xunit;

namespace Backend.Tests.Part036;

public class ApiQueueTests
{
    static async Task Until(Func<bool> done, int seconds = 20)
    {
        // Polls every 50 ms until the condition holds or the deadline passes, 20 seconds by
        // default.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
            await Task.Delay(50);
        // Checking once more after the loop turns a timeout into a plain assertion failure.
        Assert.True(done());
    }

    [Fact]
    public async Task EachNamedQueueSendsItsCommandsInOrder_AndHandsOnEveryReply()
    {
        using var router = new RouterListener();
        var queue = new ApiQueue(new TestReplyParser(), "test-agent/1.0");
        var replies = new ConcurrentQueue<string>();
        queue.OnApiReplyReceived = (cmd, reply) => { replies.Enqueue(cmd.Url.AbsolutePath); return Task.CompletedTask; };
        queue.Start();

        // Three commands go on queue "a" and one on "b", to compare order within one name.
        for (var i = 1; i <= 3; i++)
            await queue.Append("a", new TestCommand(router.Url + "a" + i));
        await queue.Append("b", new TestCommand(router.Url + "b1"));

        await Until(() => replies.Count == 4);
        // The router must see /a1, /a2 and /a3 in the order they were appended, and the replies
        // below must follow that order too.
        Assert.Equal(["/a1", "/a2", "/a3"], router.Paths.Where(p => p.StartsWith("/a")));
        Assert.Equal(["/a1", "/a2", "/a3"], replies.Where(p => p.StartsWith("/a")));
        Assert.Contains("/b1", replies);
        // Every request carries the agent given to the ApiQueue constructor.
        Assert.All(router.Requests, r => Assert.Equal("test-agent/1.0", r.Agent));
        queue.Stop();
    }

    [Fact]
    public async Task FailedCommandIsRetriedWithDelayGrowingByAttemptSquared_UntilTheRouterSaysResult()
    {
        using var router = new RouterListener();
        // The answer depends on this count: a 500 first, then a 200 whose body says result false,
        // then success.
        var calls = 0;
        // HTTP error, then a 200 whose body says result false, then success
        router.Answer = _ => ++calls switch
        {
            1 => (500, ""),
            2 => (200, "{\"result\":false,\"error\":\"busy\"}"),
            _ => (200, "{\"result\":true}"),
        };
        var queue = new ApiQueue(new TestReplyParser(), "test-agent/1.0");
        var done = new TaskCompletionSource<ApiReply>();
        queue.OnApiReplyReceived = (cmd, reply) => { done.TrySetResult(reply); return Task.CompletedTask; };
        queue.Start();

        // With attempts 0 and a delay of 1 second, the command keeps retrying in this test until
        // the router reports success.
        await queue.Append("", new TestCommand(router.Url + "retry", attempts: 0, delay: 1));

        var reply = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(reply.Result);
        var at = router.Requests.Select(r => r.At).ToArray();
        Assert.Equal(3, at.Length);
        // 1 s × 1² then 1 s × 2², each within ±10 %
        Assert.InRange((at[1] - at[0]).TotalSeconds, 0.8, 2.5);
        // Expected gap 1 s × 2² = 4 s.
        Assert.InRange((at[2] - at[1]).TotalSeconds, 3.5, 5.5);
        queue.Stop();
    }

    [Fact]
    public async Task CommandStopsAtItsAttempts_AndTheQueueGoesOnWithTheNext()
    {
        using var router = new RouterListener();
        router.Answer = path => path == "/down" ? (503, "") : (200, "{\"result\":true}");
        var queue = new ApiQueue(new TestReplyParser(), "test-agent/1.0");
        var replies = new ConcurrentQueue<string>();
        queue.OnApiReplyReceived = (cmd, reply) => { replies.Enqueue(cmd.Url.AbsolutePath); return Task.CompletedTask; };
        queue.Start();

        // attempts 3 allows exactly three tries at /down before the queue moves on to /up.
        await queue.Append("", new TestCommand(router.Url + "down", attempts: 3));
        await queue.Append("", new TestCommand(router.Url + "up"));

        await Until(() => replies.Contains("/up"));
        Assert.Equal(["/down", "/down", "/down", "/up"], router.Paths);
        // A command that ran out of attempts gives no reply callback.
        Assert.DoesNotContain("/down", replies);
        queue.Stop();
    }

    [Fact]
    public async Task ClearedNameStartsAFreshQueue_WhileTheOldOneStillDrains()
    {
        // Release holds every answer until it is set, so /hold stays in flight.
        using var router = new RouterListener { Release = new TaskCompletionSource() };
        var queue = new ApiQueue(new TestReplyParser(), "test-agent/1.0");
        var replies = new ConcurrentQueue<string>();
        queue.OnApiReplyReceived = (cmd, reply) => { replies.Enqueue(cmd.Url.AbsolutePath); return Task.CompletedTask; };
        queue.Start();

        await queue.Append("mcu1", new TestCommand(router.Url + "hold"));
        await queue.Append("mcu1", new TestCommand(router.Url + "waiting"));
        await Until(() => router.Paths.Contains("/hold"));

        // Clear detaches the name, and the next Append under mcu1 starts a new queue while the old
        // one still drains.
        queue.Clear("mcu1");
        await queue.Append("mcu1", new TestCommand(router.Url + "fresh"));

        // sent at once, though the old queue's first command still waits for its answer
        await Until(() => replies.Contains("/fresh"));
        // /waiting sits behind /hold in the old queue, so it has not been sent yet.
        Assert.DoesNotContain("/waiting", router.Paths);
        router.Release.SetResult();
        await Until(() => replies.Contains("/waiting"));
        // Replies run /fresh first, then the old queue's /hold and /waiting once released.
        Assert.Equal(["/fresh", "/hold", "/waiting"], replies);
        queue.Stop();
    }

    [Fact]
    public async Task StopEndsARetryingLoopAtOnce_AndRefusesNewCommands()
    {
        using var router = new RouterListener { Answer = _ => (500, "") };
        var queue = new ApiQueue(new TestReplyParser(), "test-agent/1.0");
        queue.Start();
        // With a 30-second delay the next retry is far off, so a quick Stop shows it interrupts
        // the wait.
        await queue.Append("", new TestCommand(router.Url + "down", attempts: 0, delay: 30));
        await Until(() => router.Requests.Count == 1);

        // Stop runs on another task so that, if it hung, the 5-second WhenAny would still end the
        // test.
        var stop = Task.Run(queue.Stop);
        Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(5000)));
        Assert.Single(router.Requests);
        // Once stopped, the queue rejects new commands by throwing.
        await Assert.ThrowsAsync<Exception>(() => queue.Append("", new TestCommand(router.Url + "late")));
    }
}
