/*
 * Tests the server's call-history, queue-call and previous-interaction requests. Each test writes
 * rows straight into the database through Fixtures, asks for them through clients logged in with
 * Client.LogIn, and checks order, counts, permissions and deletions. Random call ids, caller
 * numbers and queue numbers keep one test's rows apart from another's. Each test removes what it
 * wrote in a finally block, keyed on the owner extension or the queue number. Where the server
 * must first take in a new queue or changed parameters, the answer is polled with Fixtures.Until
 * instead of read once.
 */
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// Call history, queue calls and previous interactions: the handlers' SQL (DBUtils) against
/// database_single, asked by a user logged in with the client library.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class HistoryTests
{
    /// <summary>
    /// Inserts one call-history row for owner and returns its generated idmpch14. The caller number
    /// fills both party_dn and party_callerid, and the end time is two minutes after start. The
    /// call_id column is what the history requests report as Id, as the first test shows by
    /// comparing Ids with the call ids it passed in.
    /// </summary>
    static async Task<int> HistoryRow(int callId, string owner, string callerId, System.DateTime start, int partyType = 128) =>
        await Fixtures.Scalar<int>(
            "insert into myphone_callhistory_v14 (call_id, calltype, dnowner, party_dn, party_dntype, party_name, party_callerid, start_time, end_time) values ($1, 1, $2, $3, $4, 'Caller', $3, $5, $6) returning idmpch14",
            callId, owner, callerId, partyType, start, start.AddMinutes(2));

    [Fact]
    public async Task CallHistoryIsReadCountedAndDeleted()
    {
        await using var a = await Client.LogIn();
        // Random.Next excludes its upper bound, so call1 is at most int.MaxValue - 1 and the
        // second row's call1 + 1 cannot overflow.
        var call1 = Random.Shared.Next(1_000_000, int.MaxValue);
        var now = System.DateTime.UtcNow;
        try
        {
            await HistoryRow(call1, a.Number, Fixtures.Number(), now.AddHours(-2));
            await HistoryRow(call1 + 1, a.Number, Fixtures.Number(), now.AddHours(-1));

            var page = await a.Request<ResponseCallHistory>(new RequestCallHistory { CallType = CallHistoryType.AllCalls, DnOwner = a.Number, RecordLimit = 10, RecordOffset = 0 });
            // Newest first: the row that started one hour ago comes before the one from two hours
            // ago, so the Ids are call1 + 1, then call1.
            Assert.Equal(new int?[] { call1 + 1, call1 }, page.Records.Select(r => r.Id));
            Assert.Equal("Caller", page.Records[0].connections.parties.Single().PartyDNName);

            var count = await a.Request<ResponseCallHistoryCount>(new RequestCallHistoryCount { CallType = CallHistoryType.AllCalls, DnOwner = a.Number });
            Assert.Equal(2, count.Count);

            // IdList takes the call id, not the idmpch14 that HistoryRow returns. RequestAsync
            // gives the untyped response, which is then cast to ResponseAcknowledge.
            var deleted = await a.Channel.RequestAsync(new RequestDeleteCallHistory { Type = DeleteHistoryType.IdList, IdList = { call1 } });
            Assert.True(((ResponseAcknowledge)deleted).Success);
            count = await a.Request<ResponseCallHistoryCount>(new RequestCallHistoryCount { CallType = CallHistoryType.AllCalls, DnOwner = a.Number });
            Assert.Equal(1, count.Count);
        }
        finally
        {
            // Removes every row of this user, including rows left behind if an assertion failed
            // before the server deleted them.
            await Fixtures.Sql("delete from myphone_callhistory_v14 where dnowner=$1", a.Number);
        }
    }

    [Fact]
    public async Task CallHistorySearchFindsANameWithAnApostrophe()
    {
        await using var a = await Client.LogIn();
        var call = Random.Shared.Next(1_000_000, int.MaxValue);
        var start = System.DateTime.UtcNow.AddHours(-1);
        try
        {
            // The doubled quote is SQL escaping inside the literal, so the stored name is Dan
            // O'Brien. The search below passes a plain single quote through the request, and both
            // the list and the count must still match this row.
            await Fixtures.Sql("insert into myphone_callhistory_v14 (call_id, calltype, dnowner, party_dn, party_dntype, party_name, party_callerid, start_time, end_time) values ($1, 1, $2, $3, 128, 'Dan O''Brien', $3, $4, $5)",
                call, a.Number, Fixtures.Number(), start, start.AddMinutes(2));

            var page = await a.Request<ResponseCallHistory>(new RequestCallHistory { CallType = CallHistoryType.AllCalls, DnOwner = a.Number, Search = "O'Brien", RecordLimit = 10, RecordOffset = 0 });
            Assert.Equal(call, Assert.Single(page.Records).Id);
            var count = await a.Request<ResponseCallHistoryCount>(new RequestCallHistoryCount { CallType = CallHistoryType.AllCalls, DnOwner = a.Number, Search = "O'Brien" });
            Assert.Equal(1, count.Count);
        }
        finally
        {
            await Fixtures.Sql("delete from myphone_callhistory_v14 where dnowner=$1", a.Number);
        }
    }

    /// <summary>
    /// Creates and saves a queue numbered 4987 followed by three random digits from 100 to 998,
    /// with one manager and one agent. The caller deletes the queue when it is done.
    /// </summary>
    static Queue MakeQueue(Extension manager, Extension agent)
    {
        var q = PhoneSystem.Root.GetTenant().CreateQueue("4987" + Random.Shared.Next(100, 999));
        q.Name = "Queue " + q.Number;
        q.CreateManager(manager);
        q.CreateAgent(agent);
        q.Save();
        return q;
    }

    [Fact]
    public async Task QueueCallsAreListedCountedAndMarked()
    {
        await using var manager = await Client.LogIn();
        await using var agent = await Client.LogIn();
        var q = MakeQueue((Extension)PhoneSystem.Root.GetDNByNumber(manager.Number), (Extension)PhoneSystem.Root.GetDNByNumber(agent.Number));
        var caller = Fixtures.Number();
        try
        {
            // Two calls from the same random caller: id1 is an hour old and has a no-answer
            // reason, and id2 is current and has a fail reason. Searching by that caller limits
            // every result to these two calls.
            var id1 = await Fixtures.Scalar<int>("insert into callcent_queuecalls (q_num, time_start, from_userpart, from_displayname, reason_noanswercode, reason_failcode) values ($1, now() - interval '1 hour', $2, 'Lost caller', 1, 0) returning idcallcent_queuecalls", q.Number, caller);
            var id2 = await Fixtures.Scalar<int>("insert into callcent_queuecalls (q_num, time_start, from_userpart, from_displayname, reason_noanswercode, reason_failcode) values ($1, now(), $2, 'Lost caller', 0, 3) returning idcallcent_queuecalls", q.Number, caller);

            // Polled until the count reaches 2, because the server may take in the freshly saved
            // queue after the inserts have already been made.
            var count = await Fixtures.Until(() => manager.Request<ResponseCallHistoryCount>(new RequestQueueCallsCount { Search = caller }), c => c.Count == 2);
            Assert.Equal(2, count.Count);
            // RecordLimit 1 with newest first returns only id2. IsManager is true because the
            // asking user is the queue's manager.
            var page = await manager.Request<ResponseQueueCalls>(new RequestQueueCalls { Search = caller, RecordLimit = 1 });
            var newest = Assert.Single(page.Records);
            Assert.Equal(id2, newest.Id);
            Assert.Equal(q.Number, newest.QueueNumber);
            Assert.True(newest.IsManager);

            // an agent may mark a call, hiding it is for managers
            var marked = await agent.Request<ResponseAcknowledge>(new RequestSetQueueCallData { Id = id1, QueueNumber = q.Number, DealStatus = QueueCallDealStatus.Dealt });
            Assert.True(marked.Success, marked.Message);
            // The Dealt status is stored as 2 in deal_status.
            Assert.Equal(2, await Fixtures.Scalar<int>("select deal_status from callcent_queuecalls where idcallcent_queuecalls=$1", id1));
            var hide = await agent.Request<ResponseAcknowledge>(new RequestSetQueueCallData { Id = id1, QueueNumber = q.Number, IsVisible = false });
            Assert.False(hide.Success);
            Assert.Equal(ErrorCodes.NoPermission, hide.ErrorType);

            // The manager hides both calls at once for the queue. Hidden calls drop out of the
            // count, which falls to 0.
            var bulk = await manager.Request<ResponseAcknowledge>(new RequestSetQueueCallDataBulk { IdList = { id1, id2 }, QueueNumbers = { q.Number }, IsVisible = false });
            Assert.True(bulk.Success, bulk.Message);
            Assert.Equal(0, (await manager.Request<ResponseCallHistoryCount>(new RequestQueueCallsCount { Search = caller })).Count);
        }
        finally
        {
            // Removes the inserted calls by queue number, then deletes the queue object.
            await Fixtures.Sql("delete from callcent_queuecalls where q_num=$1", q.Number);
            q.Delete();
        }
    }

    [Fact]
    public async Task MyQueuesAreThoseIManage()
    {
        await using var manager = await Client.LogIn();
        await using var agent = await Client.LogIn();
        // Chat is switched on, with version 4, for the whole test. Disposing the returned object
        // at the end of the method puts back the earlier values.
        using var _ = Fixtures.Parameters(("CHAT_IS_ENABLED", "1"), ("CHAT_VERSION", "4"));
        var q = MakeQueue((Extension)PhoneSystem.Root.GetDNByNumber(manager.Number), (Extension)PhoneSystem.Root.GetDNByNumber(agent.Number));
        try
        {
            // Polled until the new queue appears in the manager's answer. The manager must then
            // see exactly that queue, while the agent, who manages no queue, gets an empty list.
            var mine = await Fixtures.Until(() => manager.Channel.RequestAsync(new RequestMyQueues()), r => r is ResponseMyQueues m && m.QueueNumber.Contains(q.Number));
            Assert.Equal([q.Number], Assert.IsType<ResponseMyQueues>(mine).QueueNumber);
            Assert.Empty((await agent.Request<ResponseMyQueues>(new RequestMyQueues())).QueueNumber);
        }
        finally
        {
            q.Delete();
        }
    }

    [Fact]
    public async Task PreviousInteractionsOfAContactComeFromCallsAndQueues()
    {
        await using var a = await Client.LogIn();
        var caller = Fixtures.Number();
        // This queue number exists only in the inserted queue-call row; no queue object is created
        // for it.
        var queue = "4986" + Random.Shared.Next(100, 999);
        // For the length of the test, interaction history is shown, multi-company mode is off and
        // the phonebook minimum match is 6. All three parameters go back to their earlier values
        // on dispose.
        using var _ = Fixtures.Parameters(("HIDE_INTERACTION_HISTORY", "0"), ("MULTICOMPANYMODE", "0"), ("PHONEBOOK_MIN_MATCH", "6"));
        try
        {
            await HistoryRow(Random.Shared.Next(1_000_000, int.MaxValue), a.Number, caller, System.DateTime.UtcNow.AddHours(-3));
            await Fixtures.Sql("insert into callcent_queuecalls (q_num, time_start, from_userpart, from_displayname, reason_noanswercode, reason_failcode) values ($1, now(), $2, 'Lost caller', 1, 0)", queue, caller);

            // Polled until some entry has a LocalExtension, which shows the call-history row is in
            // the answer alongside the queue call.
            var got = await Fixtures.Until(() => a.Channel.RequestAsync(new RequestPreviousInteractions { Contact = new Contact { Number = caller } }), r => r is ResponsePreviousInteractions p && p.Interactions.Any(i => i.LocalExtension != null));
            var list = Assert.IsType<ResponsePreviousInteractions>(got).Interactions;
            Assert.Equal(2, list.Count);
            // The queue call started now, so it comes before the history row from three hours ago.
            // A queue call with a no-answer reason is reported as Missed.
            Assert.Equal(queue, list[0].QueueNumber);
            Assert.Equal(CallHistoryType.Missed, list[0].CallType);
            Assert.Equal(a.Number, list[1].LocalExtension.ExtensionNumber);

            // Set directly because the using at the top of the test already restores this
            // parameter's earlier value.
            PhoneSystem.Root.SetParameter("HIDE_INTERACTION_HISTORY", "1");
            // Once the server applies the change, it answers with a failed acknowledgement instead
            // of a list, so polling stops at the first ResponseAcknowledge.
            var refused = await Fixtures.Until(() => a.Channel.RequestAsync(new RequestPreviousInteractions { Contact = new Contact { Number = caller } }), r => r is ResponseAcknowledge);
            Assert.False(Assert.IsType<ResponseAcknowledge>(refused).Success);
        }
        finally
        {
            await Fixtures.Sql("delete from myphone_callhistory_v14 where dnowner=$1", a.Number);
            await Fixtures.Sql("delete from callcent_queuecalls where q_num=$1", queue);
        }
    }
}
