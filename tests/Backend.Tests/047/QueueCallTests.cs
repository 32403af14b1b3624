/*
 * Drives one queue through a core that the test plays itself. Dialing creates the caller's leg and
 * the queue's leg. RingAgents turns each reroute-to the engine sends into a ringing agent leg. The
 * test answers by saving a leg as Connected and hangs up by deleting legs, then polls the database
 * for the records the engine wrote.
 */
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part047;

/// <summary>A caller in a queue, through WelleRia's host: agents rung, answered, the call recorded.</summary>
public class QueueCallTests
{
    [Fact]
    public async Task Ring_all_rings_every_agent_the_first_answer_wins_and_the_call_is_recorded()
    {
        await using var world = await QueueWorld.Create(agents: 2).StartAsync();
        var call = world.Dial();

        // RingAll is the default strategy of Create, so one reroute-to per agent is expected and
        // both agents' numbers come back as keys.
        var legs = await call.RingAgents(2);
        Assert.Equal(world.Agents.Select(a => a.Number).Order(), legs.Keys.Order());

        // Saving the leg as Connected is how the core reports the answer; the engine is then
        // expected to cancel the other agent's ring, matched by its requested-target-id.
        var answer = legs[world.Agents[0].Number];
        answer.Status = ConnectionStatus.Connected;
        answer.Save();

        var cancel = await QueueWorld.WaitFor(() => call.Cancels, c => c.Length >= 1, what: "cancel-reroute");
        Assert.Equal(legs[world.Agents[1].Number]["requested-target-id"], cancel[0].Args["requested-target-id"]);

        call.HangUp();
        // The row is polled for after HangUp has deleted every leg of the call; "+15550100" is the
        // default caller of Dial.
        var rows = await QueueWorld.WaitFor(() => QueueWorld.Rows("callcent_queuecalls", "q_num", world.Queue.Number), r => r.Count == 1, what: "queue call record");
        Assert.Equal("+15550100", rows[0]["from_userpart"]);
        Assert.Equal(world.Agents[0].Number, rows[0]["to_dn"]);
        // each ring is recorded: the answered one, and the other agent's that was not answered
        var rings = await QueueWorld.WaitFor(() => QueueWorld.Rows("callcent_ag_dropped_calls", "q_num", world.Queue.Number), r => r.Count == 2, what: "agents' rings");
        Assert.Equal(202, rings.Single(r => (string)r["ag_num"] == world.Agents[0].Number)["reason_noanswercode"]);
        Assert.Equal(200, rings.Single(r => (string)r["ag_num"] == world.Agents[1].Number)["reason_noanswercode"]);
    }

    [Fact]
    public async Task An_agent_in_wrap_up_is_not_rung()
    {
        // Create stores WRAPUP_TIME as 0, and the configure callback runs after that, so 60 wins
        // before the queue is saved.
        await using var world = await QueueWorld.Create(agents: 2, configure: (_, q) => q.SetProperty("WRAPUP_TIME", "60")).StartAsync();
        await world.Serve(world.Dial(), rung: 2, answering: world.Agents[0]);

        var second = world.Dial("+15550101");
        var legs = await second.RingAgents(1);
        // The pause lets any further reroute-to arrive, so the assertion sees whether agent 1 was
        // rung alone.
        await Task.Delay(500);

        Assert.Equal([world.Agents[1].Number], second.Reroutes.Select(r => r.Args["destination"]));
    }
}
