/*
 * Queues are configured before start so that no agent can take the caller, and the test watches
 * where the call goes instead. A full queue, an expired wait, and no logged-in agent each send the
 * caller to the no-answer extension as a transfer. A holiday instead sends a RouteTo to the
 * holiday route and rings no agent.
 */
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part047;

/// <summary>Callers that no agent can take: queue full, nobody logged in; calls diverted by the time of day.</summary>
public class NoAnswerTests
{
    /// <summary>
    /// The no-answer destination is a new extension, and transfers are compared against its number.
    /// </summary>
    private static void NoAnswerToOperator(QueueWorld world, Queue q)
    {
        var op = world.NewExtension();
        q.ForwardNoAnswer.To = DestinationType.Extension;
        q.ForwardNoAnswer.Internal = op;
    }

    [Fact]
    public async Task A_caller_beyond_the_queue_limit_goes_to_the_no_answer_destination()
    {
        await using var world = await QueueWorld.Create(agents: 1, configure: (w, q) =>
        {
            NoAnswerToOperator(w, q);
            // With a limit of one caller, the first call fills the queue and the second one is
            // over it.
            q.SetProperty("MAXCALLERSINQUEUE", "1");
        }).StartAsync();
        var first = world.Dial();
        await first.RingAgents(1);

        // The second caller uses its own number, apart from the first call's.
        var second = world.Dial("+15550101");

        var transfers = await QueueWorld.WaitFor(() => second.Transfers, t => t.Length == 1, what: "transfer");
        Assert.Equal(world.Queue.ForwardNoAnswer.Internal.Number, transfers[0]);
        // Only the caller over the limit is moved; the one already waiting stays in the queue.
        Assert.Empty(first.Transfers);
    }

    [Fact]
    public async Task A_caller_waiting_past_the_queue_time_limit_goes_to_the_no_answer_destination()
    {
        await using var world = await QueueWorld.Create(agents: 1, configure: (w, q) =>
        {
            NoAnswerToOperator(w, q);
            // A small master timeout, so the waiting caller passes it within the test's wait.
            q.MasterTimeout = 2;
        }).StartAsync();
        var call = world.Dial();
        await call.RingAgents(1);
        // Right after the ring there is no transfer yet, so the transfer that follows comes from
        // the time limit and not from joining.
        Assert.Empty(call.Transfers);

        var transfers = await QueueWorld.WaitFor(() => call.Transfers, t => t.Length == 1, what: "transfer");
        Assert.Equal(world.Queue.ForwardNoAnswer.Internal.Number, transfers[0]);
        await QueueWorld.WaitFor(() => call.Cancels, c => c.Length == 1, what: "ring cancelled");
    }

    [Fact]
    public async Task With_no_agent_logged_in_the_caller_goes_to_the_no_answer_destination()
    {
        await using var world = await QueueWorld.Create(agents: 2, configure: (w, q) =>
        {
            NoAnswerToOperator(w, q);
            // All agents are logged out inside the configure step, so the queue starts with nobody
            // to ring.
            foreach (var agent in w.Agents)
            {
                agent.QueueStatus = QueueStatusType.qsLoggedOut;
                agent.Save();
            }
        }).StartAsync();

        var call = world.Dial();

        var transfers = await QueueWorld.WaitFor(() => call.Transfers, t => t.Length == 1, what: "transfer");
        Assert.Equal(world.Queue.ForwardNoAnswer.Internal.Number, transfers[0]);
        // No ring request is sent at all, since the call goes straight to the no-answer
        // destination.
        Assert.Empty(call.Reroutes);
    }

    [Fact]
    public async Task On_a_holiday_the_call_is_diverted_to_the_holiday_route()
    {
        Extension holidayDesk = null;
        await using var world = await QueueWorld.Create(agents: 1, configure: (w, q) =>
        {
            holidayDesk = w.NewExtension();
            var today = DateTime.Now.Date;
            // The holiday runs from yesterday to tomorrow, so today falls inside it even across a
            // month or year boundary.
            var holiday = w.Keep(new OfficeHoliday
            {
                Name = "Test holiday", Day = (byte)today.AddDays(-1).Day, Month = (byte)today.AddDays(-1).Month, Year = (ushort)today.AddDays(-1).Year,
                DayEnd = (byte)today.AddDays(1).Day, MonthEnd = (byte)today.AddDays(1).Month, YearEnd = (ushort)today.AddDays(1).Year,
            });
            holiday.Save();
            var group = w.Keep(w.Ps.GetTenant().CreateGroup("Holiday group " + q.Number, []));
            // The holiday is applied through the queue's group, so that group is made the queue's
            // only and primary group.
            group.HolidaysActivity = HolidaysHandling.Apply;
            group.OfficeHolidays = [holiday];
            group.Save();
            q.Groups = [group];
            q.ResetPrimaryGroup(group);
            q.HolidaysRoute = new DestinationStruct(DestinationType.Extension, holidayDesk);
        }).StartAsync();

        var call = world.Dial();

        // A holiday divert shows as a RouteTo for this call's id, not as a transfer.
        var route = await QueueWorld.WaitFor(() => world.Commands("RouteTo").Where(c => c.Args["callid"] == call.Id.ToString()).ToArray(), r => r.Length == 1, what: "divert");
        Assert.Equal("Extension", route[0].Args["to"]);
        Assert.Equal(holidayDesk.Number, route[0].Args["internal"]);
        // After the pause, no reroute means no agent was rung for the diverted call.
        await Task.Delay(500);
        Assert.Empty(call.Reroutes);
    }
}
