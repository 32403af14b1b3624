using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part047;

/// <summary>Each polling strategy picks the agents of a queue of four (A1..A4) in its own order.</summary>
public class PollStrategyTests
{
    /// <summary>The agents rung for a first call (sorted), when the strategy decides them alone.</summary>
    [Theory]
    [InlineData(PollingStrategyType.RingAll, "1,2,3,4")]
    [InlineData(PollingStrategyType.HuntInOrderSimultaneously, "1")]
    [InlineData(PollingStrategyType.HuntInOrderInGroupsOf3, "1,2,3")]
    [InlineData(PollingStrategyType.SkillsBasedRing, "2,3")]
    [InlineData(PollingStrategyType.SkillsBasedRouting, "2")]
    [InlineData(PollingStrategyType.SkillsBasedFewestCalls, "2")]
    public async Task First_call_rings_the_agents_in_strategy_order(PollingStrategyType strategy, string expected)
    {
        await using var world = await QueueWorld.Create(agents: 4, strategy, Skills).StartAsync();
        var count = expected.Split(',').Length;
        var call = world.Dial();

        await call.RingAgents(count);
        await Task.Delay(500);

        Assert.Equal(expected, Rung(world, call));
    }

    /// <summary>Random hunting rings the set number of agents, among the skill group for the skill-based one.</summary>
    [Theory]
    [InlineData(PollingStrategyType.HuntRandomlySimultaneously, 1, "1,2,3,4")]
    [InlineData(PollingStrategyType.HuntRandomlyInGroupsOf3, 3, "1,2,3,4")]
    [InlineData(PollingStrategyType.SkillsBasedHunt, 1, "2,3")]
    public async Task Random_hunt_rings_agents_of_the_group(PollingStrategyType strategy, int count, string among)
    {
        await using var world = await QueueWorld.Create(agents: 4, strategy, Skills).StartAsync();
        var call = world.Dial();

        await call.RingAgents(count);
        await Task.Delay(500);

        var rung = Rung(world, call).Split(',');
        Assert.Equal(count, rung.Length);
        Assert.All(rung, a => Assert.Contains(a, among.Split(',')));
    }

    /// <summary>After A1 served the first call, the second call goes to the next agent in the strategy's order.</summary>
    [Theory]
    [InlineData(PollingStrategyType.RoundRobin)]
    [InlineData(PollingStrategyType.FewestCalls)]
    [InlineData(PollingStrategyType.LeastTalkTime)]
    [InlineData(PollingStrategyType.LongestWaitingAgent)]
    public async Task Second_call_goes_to_the_next_agent(PollingStrategyType strategy)
    {
        await using var world = await QueueWorld.Create(agents: 4, strategy).StartAsync();
        var first = world.Dial();
        await first.RingAgents(1);
        Assert.Equal("1", Rung(world, first));
        await world.Serve(first, rung: 1, answering: world.Agents[0]);

        var second = world.Dial("+15550101");
        await second.RingAgents(1);
        await Task.Delay(500);

        Assert.Equal("2", Rung(world, second));
    }

    /// <summary>Skill groups: A1 and A4 in group 2, A2 and A3 in group 1 (the first served).</summary>
    private static void Skills(QueueWorld world, Queue q)
    {
        var agents = q.QueueAgents;
        for (var i = 0; i < agents.Length; i++)
            agents[i].SkillGroup = i is 0 or 3 ? "2" : "1";
        q.QueueAgents = agents;
    }

    /// <summary>The agents rung for the call, as their index in the queue (1-based), sorted.</summary>
    private static string Rung(QueueWorld world, Call call) =>
        string.Join(",", call.Reroutes.Select(r => world.Agents.FindIndex(a => a.Number == r.Args["destination"]) + 1).Order());
}
