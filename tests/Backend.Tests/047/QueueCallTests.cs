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

        var legs = await call.RingAgents(2);
        Assert.Equal(world.Agents.Select(a => a.Number).Order(), legs.Keys.Order());

        var answer = legs[world.Agents[0].Number];
        answer.Status = ConnectionStatus.Connected;
        answer.Save();

        var cancel = await QueueWorld.WaitFor(() => call.Cancels, c => c.Length >= 1, what: "cancel-reroute");
        Assert.Equal(legs[world.Agents[1].Number]["requested-target-id"], cancel[0].Args["requested-target-id"]);

        call.HangUp();
        var rows = await QueueWorld.WaitFor(() => QueueWorld.Rows("callcent_queuecalls", "q_num", world.Queue.Number), r => r.Count == 1, what: "queue call record");
        Assert.Equal(world.Agents[0].Number, rows[0]["to_dn"]);
    }
}
