/*
 * Changes an agent's queue status by saving it, then reads the rows written to
 * callcent_ag_queuestatus for the test queue. A logged-out agent also has to be left out of the
 * ring.
 */
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part047;

/// <summary>Agents logging in and out of their queues.</summary>
public class AgentTests
{
    [Fact]
    public async Task Logout_and_login_are_recorded_per_queue()
    {
        await using var world = await QueueWorld.Create(agents: 1).StartAsync();
        var agent = world.Agents[0];

        agent.QueueStatus = QueueStatusType.qsLoggedOut;
        agent.Save();
        // One row is expected per saved status change, filtered to this queue's number.
        var rows = await QueueWorld.WaitFor(() => QueueWorld.Rows("callcent_ag_queuestatus", "q_num", world.Queue.Number), r => r.Count == 1, what: "logout record");
        Assert.Equal(agent.Number, rows[0]["ag_num"]);
        Assert.Equal(false, rows[0]["is_loggedin_in_queue"]);

        agent.QueueStatus = QueueStatusType.qsLoggedIn;
        agent.Save();
        rows = await QueueWorld.WaitFor(() => QueueWorld.Rows("callcent_ag_queuestatus", "q_num", world.Queue.Number), r => r.Count == 2, what: "login record");
        // Ordering by timeofupdate makes the later row, the login, come last whatever order the
        // rows are read in.
        Assert.Equal(true, rows.OrderBy(r => (DateTime)r["timeofupdate"]).Last()["is_loggedin_in_queue"]);
    }

    [Fact]
    public async Task A_logged_out_agent_is_not_rung()
    {
        await using var world = await QueueWorld.Create(agents: 2).StartAsync();
        world.Agents[0].QueueStatus = QueueStatusType.qsLoggedOut;
        world.Agents[0].Save();
        // Dialling only after the logout row exists means the call meets the agent already logged
        // out.
        await QueueWorld.WaitFor(() => QueueWorld.Rows("callcent_ag_queuestatus", "q_num", world.Queue.Number), r => r.Count == 1, what: "logout record");

        var call = world.Dial();
        await call.RingAgents(1);
        await Task.Delay(500);

        // The half-second pause gives a wrong ring to the logged-out agent time to show up among
        // the reroutes.
        Assert.Equal([world.Agents[1].Number], call.Reroutes.Select(r => r.Args["destination"]));
    }
}
