/*
 * The queue manager's program is run through WelleRiaHost, and the test checks four things: that
 * it creates the configured queue, publishes an agent's counters, writes a statistics report while
 * QM_PRINTSTATS is on, and logs its main thread's end when stopped. The parameter's earlier value
 * is kept and put back afterwards.
 */
using Backend.Tests.Part047;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part045;

/// <summary>The program's start and stop: Main's host loads the queues of the configuration and runs them until stopped.</summary>
public class WelleRiaTests
{
    [Fact]
    public async Task Start_loads_the_queues_publishes_counters_prints_statistics_and_stop_ends_them()
    {
        var ps = PhoneSystem.Root;
        // Null when the parameter did not exist before, which the finally block uses to choose
        // between deleting it and restoring its value.
        var parameter = ps.GetParameterByName("QM_PRINTSTATS");
        ps.SetParameter("QM_PRINTSTATS", "1");
        await using var world = QueueWorld.Create(agents: 1);
        try
        {
            await world.StartAsync();

            await QueueWorld.WaitFor(() => world.Log, l => l.Contains($">> Creating (Normal) queue {world.Queue.Number}: poll strategy - RingAll"), what: "queue created");
            // The counters key joins the queue and agent numbers, e.g. queue 800 and agent 100
            // give "T0.Q800.A100".
            var agent = $"T0.Q{world.Queue.Number}.A{world.Agents[0].Number}";
            var counters = await QueueWorld.WaitFor(() => ps.InitializeStatistics(agent), s => s.Length == 1, what: "agent counters");
            Assert.Equal("0", counters[0]["TotalCallsServiced"]);
            Assert.NotNull(counters[0]["LastLogInUtc"]);
            await QueueWorld.WaitFor(() => world.Log, l => l.Contains($"* Queue {world.Queue.Number} cin: act=0"), what: "statistics report");

            // StopAsync clears the host's main task, so any later StopAsync on the same host
            // returns at once.
            await world.Host.StopAsync();
            Assert.Contains("** Main processing thread stops **", world.Log);
        }
        finally
        {
            // Runs even when an assertion fails, so the next tests see QM_PRINTSTATS as it was.
            if (parameter == null) ps.GetParameterByName("QM_PRINTSTATS")?.Delete();
            else ps.SetParameter("QM_PRINTSTATS", parameter.Value);
        }
    }
}
