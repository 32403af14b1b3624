using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part047;

/// <summary>The queue manager's main loop after an error of the phone system's configuration connection.</summary>
public class PhoneSystemErrorTests
{
    [Fact]
    public async Task A_lost_connection_clears_the_queues_and_the_next_pass_reloads_them()
    {
        var ps = PhoneSystem.Root;
        var parameter = ps.GetParameterValue("QM_PRINTSTATS");
        ps.SetParameter("QM_PRINTSTATS", "1");
        try
        {
            // nobody logged in: the caller hears the unattended-queue prompt and stays on the line
            await using var world = await QueueWorld.Create(agents: 1, configure: (w, q) =>
            {
                w.Agents[0].QueueStatus = QueueStatusType.qsLoggedOut;
                w.Agents[0].Save();
            }).StartAsync();
            var call = world.Dial();
            await QueueWorld.WaitFor(() => call.Prompts, p => p.Length == 1, what: "unattended prompt");
            var created = $">> Creating (Normal) queue {world.Queue.Number}";

            // the connection the engine reads the configuration through is lost: the report of the
            // calls in progress fails with the phone system's error
            ((PhoneSystem)world.Host.Resolve<IPhoneSystem>()).Disconnect();

            await QueueWorld.WaitFor(() => world.Log, l => l.Contains("has failed: Stopping all queues"), seconds: 30, what: "queues stopped");
            var log = await QueueWorld.WaitFor(() => world.Log, l => l.Split(created).Length == 3, what: "queue reloaded");
            Assert.True(log.IndexOf("Stopping all queues") < log.LastIndexOf(created));
        }
        finally
        {
            if (parameter == null) ps.GetParameterByName("QM_PRINTSTATS")?.Delete();
            else ps.SetParameter("QM_PRINTSTATS", parameter);
        }
    }
}
