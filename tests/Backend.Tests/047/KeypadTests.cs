/*
 * Each test dials into a one-agent queue, waits for the ring, and then presses a key, checking the
 * core requests that follow: a transfer with a cancelled ring, a position prompt, or a callback
 * prompt that ends in a callback record.
 */
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part047;

/// <summary>The caller's keypad menu while waiting in a queue.</summary>
public class KeypadTests
{
    /// <summary>
    /// Points the queue's no-answer destination at a fresh extension, so a transfer can be matched
    /// by that extension's number.
    /// </summary>
    private static void NoAnswerToOperator(QueueWorld world, Queue q)
    {
        var op = world.NewExtension();
        q.ForwardNoAnswer.To = DestinationType.Extension;
        q.ForwardNoAnswer.Internal = op;
    }

    [Fact]
    public async Task Star_leaves_the_queue_for_the_no_answer_destination()
    {
        await using var world = await QueueWorld.Create(agents: 1, configure: NoAnswerToOperator).StartAsync();
        var call = world.Dial();
        await call.RingAgents(1);

        call.Press("*");

        var transfers = await QueueWorld.WaitFor(() => call.Transfers, t => t.Length == 1, what: "transfer");
        Assert.Equal(world.Queue.ForwardNoAnswer.Internal.Number, transfers[0]);
        var cancel = await QueueWorld.WaitFor(() => call.Cancels, c => c.Length == 1, what: "ring cancelled");
        // The cancel names the same requested-target-id as the ring request, so it is the agent's
        // ring that is withdrawn.
        Assert.Equal(call.Reroutes[0].Args["requested-target-id"], cancel[0].Args["requested-target-id"]);
    }

    [Fact]
    public async Task Eight_announces_the_callers_position()
    {
        await using var world = await QueueWorld.Create(agents: 1, configure: (_, q) => q.AnnounceQueuePosition = true).StartAsync();
        var call = world.Dial();
        await call.RingAgents(1);

        call.Press("8");

        var prompt = await QueueWorld.WaitFor(() => call.Prompts, p => p.Length == 1, what: "position prompt");
        // The only caller in the queue is at position 1, hence NUM_1 between the two position
        // prompts.
        Assert.Equal(["YOUR_AT_POSITION", "NUM_1", "QUEUE_TOBE_CONNECTED"], prompt[0].files);
    }

    [Fact]
    public async Task Two_requests_a_callback_which_star_confirms_into_a_callback_record()
    {
        await using var world = await QueueWorld.Create(agents: 1, configure: (_, q) => q.SetProperty("CALLBACK_ENABLE_TIME", "0")).StartAsync();
        var call = world.Dial("5550123");
        await call.RingAgents(1);

        call.Press("2");
        var request = await QueueWorld.WaitFor(() => call.Prompts, p => p.Length == 1, what: "callback request prompt");
        // The caller number is spoken digit by digit: 5550123 becomes NUM_5, NUM_5, NUM_5, NUM_0,
        // NUM_1, NUM_2, NUM_3, between CB_REQ and CB_CONFIRM.
        Assert.Equal(["CB_REQ", "NUM_5", "NUM_5", "NUM_5", "NUM_0", "NUM_1", "NUM_2", "NUM_3", "CB_CONFIRM"], request[0].files);

        call.Press("*");
        var bye = await QueueWorld.WaitFor(() => call.Prompts, p => p.Length == 2, what: "goodbye prompt");
        Assert.Equal(["CB_BYE"], bye[1].files);
        // The cancelled rings are ended and the goodbye prompt is reported as played before the
        // callback record is looked for.
        call.EndCancelledRings();
        call.PromptPlayed(bye[1].id);

        // The callback record is keyed by the queue leg's public_qticket, which picks this call's
        // record out of all S_QCALLBACK entries.
        var ticket = call.QueueLeg["public_qticket"];
        var callback = await QueueWorld.WaitFor(() => world.Ps.InitializeStatistics("S_QCALLBACK").Where(s => s.Key == ticket).ToArray(), s => s.Length == 1, what: "callback record");
        Assert.Equal("5550123", callback[0]["destination"]);
        Assert.Equal(world.Queue.Number, callback[0]["queue"]);
    }
}
