/*
 * Exercises chats with outside parties and chat queues against the running server. Gateway logs a
 * test session in as the messaging gateway by swapping the server's own gateway object and
 * password for the test's, and GiveBackGateway swaps them back. Between these two calls, tests
 * drive conversations through the gateway and ChatClient agents. They check the results in replies
 * and notifications, and directly in the chat tables through Scalar. Work the server does in the
 * background, such as removing a deleted extension or taking in a new queue, is polled for with a
 * bounded number of tries.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// Chats with outside parties: the messaging gateway (logged in as "GatewayService" with the
/// system's gateway password) opens a conversation for an SMS number; agents hand it on, the
/// gateway rates it, the agent closes it. The SMS providers come from the external lines.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class ExternalChatTests
{
    /// <summary>
    /// Scalar gets its connections from the host's registered Npgsql data source, so queries read
    /// the same database the server writes to.
    /// </summary>
    static NpgsqlDataSource Db => MyPhoneHost.Host.Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>The messaging gateway's session through the client library.</summary>
    // the program's own gateway (005) is the one chats go out through: the test's gateway session takes its place while it runs
    static readonly System.Reflection.FieldInfo gatewayField = typeof(ResponseAcknowledge).Assembly.GetType("MyPhoneServer.Common.ClientManager").GetField("_gatewayService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    /// <summary>
    /// Holds the server's own gateway object and password, saved by Gateway and put back by
    /// GiveBackGateway. A second Gateway call before giving back would overwrite them with the
    /// test's values, so each test that logs the gateway in gives it back in its finally block.
    /// </summary>
    static object programsGateway;
    static string programsPassword;

    /// <summary>
    /// Restores the static field through reflection, and restores the parameter, so chats go out
    /// through the program's gateway again.
    /// </summary>
    static void GiveBackGateway()
    {
        gatewayField.SetValue(null, programsGateway);
        PhoneSystem.Root.SetParameter("GATEWAY_SERVICE_PASSWORD", programsPassword);
    }

    /// <summary>
    /// Saves the current gateway and password, then sets a random password that only this login
    /// uses. It logs in as GatewayService through the client library against the host URL. If the
    /// login is not authenticated, the assertion shows the server's validation message.
    /// </summary>
    static async Task<IClientChannel> Gateway()
    {
        programsGateway = gatewayField.GetValue(null);
        programsPassword = PhoneSystem.Root.GetParameterValue("GATEWAY_SERVICE_PASSWORD");
        var password = "gw-" + Guid.NewGuid().ToString("N")[..8];
        PhoneSystem.Root.SetParameter("GATEWAY_SERVICE_PASSWORD", password);
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
        var info = await channel.LoginAsync("GatewayService", password);
        Assert.True(channel.IsAuthenticated, info?.ValidationMessage);
        return channel;
    }

    /// <summary>
    /// Runs one parameterized query and returns the first column of the first row, or null when
    /// there are no rows. Each parameter is added without a name, so the values bind in order to
    /// $1, $2 and so on.
    /// </summary>
    static async Task<object> Scalar(string sql, params object[] values)
    {
        await using var conn = await Db.OpenConnectionAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var v in values) cmd.Parameters.Add(new NpgsqlParameter { Value = v });
        return await cmd.ExecuteScalarAsync();
    }

    [Fact]
    public async Task SmsConversationIsTransferredRatedAndClosed()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        var gateway = await Gateway();
        // Prefixing the agent's number keeps the outside number unique, so the cleanup delete
        // finds only this test's conversations.
        var outside = "1555" + a.Number;
        try
        {
            // The party names the outside number at the sms49 provider, then, after the colon, the
            // extension the conversation is opened for.
            var made = await gateway.RequestAsync(new RequestCreateConversation { Party = $"{outside}@sms49:{a.Number}", PublicName = "SMS " + outside });
            var info = Assert.IsType<ResponseConversationInfo>(made);
            Assert.True(info.IsNew);
            Assert.True(info.Conversation.IsExternal);
            var idCnv = info.Conversation.IdConversation!.Value;

            // The chat is handed from the first agent to the second. The second agent is told who
            // transferred it, and the first agent's member row is marked removed.
            var toAgent = await a.Request<ResponseAcknowledge>(new RequestTransferChatTo { IdConversation = idCnv, Participant = new ChatRecipient { ExtNumber = b.Number, RecipientType = ChatRecipientType.CRT_Local } });
            Assert.True(toAgent.Success, toAgent.Message);
            var handed = await b.WaitFor<NotificationChatTransferred, NotificationChatTransferred>(n => n.PartyInfo?.IdConversation == idCnv ? n : null);
            Assert.Equal(a.Number, handed.TransferredBy.ExtNumber);
            Assert.Equal(true, await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2 and type=0", idCnv, a.Number));

            // The gateway, not an agent, sends the rating, and the value lands in chat_results for
            // this conversation.
            var rated = await gateway.RequestAsync(new RequestChatRating { Rating = new ChatRating { IdConversation = idCnv, Rating = 4, Comments = "quick" } });
            Assert.IsType<ResponseAcknowledge>(rated);
            Assert.Equal(4, await Scalar("select rating from chat_results where fkid_conversation=$1", idCnv));

            // Once the first agent has transferred the chat away, it may no longer close the
            // conversation. The current holder can close it, which marks the result finished.
            Assert.Equal(ErrorCodes.NoPermission, (await a.Request<ResponseAcknowledge>(new RequestCloseConversation { IdConversation = idCnv, IsHandled = true })).ErrorType);
            Assert.True((await b.Request<ResponseAcknowledge>(new RequestCloseConversation { IdConversation = idCnv, IsHandled = true })).Success);
            Assert.Equal(true, await Scalar("select is_finished from chat_results where fkid_conversation=$1", idCnv));
        }
        finally
        {
            // Logout errors are swallowed so that the gateway is still given back and the rows are
            // still deleted.
            try { await gateway.LogoutAsync(); } catch { }
            GiveBackGateway();
            // Conversations are removed by their outside member, so repeated runs don't find old
            // ones.
            await Scalar("delete from chat_conversation where id in (select fkid_conversation from chat_conversation_member where participant_no=$1)", outside);
        }
    }

    [Fact]
    public async Task SmsConversationIsFoundByItsNumberAndLosesADeletedAgent()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        var gateway = await Gateway();
        var outside = "+1555" + a.Number;
        try
        {
            // Both extensions follow the outside number here, so both start as members.
            var made = Assert.IsType<ResponseConversationInfo>(await gateway.RequestAsync(new RequestCreateConversation { Party = $"{outside}@sms49:{a.Number}:{b.Number}", PublicName = "SMS " + outside }));
            var idCnv = made.Conversation.IdConversation!.Value;
            // The SEARCHONLY prefix looks up the existing conversation for this outside number and
            // provider instead of opening another one, and returns the same id.
            var found = Assert.IsType<ResponseConversationInfo>(await gateway.RequestAsync(new RequestCreateConversation { Party = $"SEARCHONLY:{outside}@sms49" }));
            Assert.Equal(idCnv, found.Conversation.IdConversation);

            PhoneSystem.Root.GetDNByNumber(b.Number).Delete();
            // The server removes a deleted extension in the background, so this polls up to 200
            // times at 50 ms, about ten seconds. Equals is used because Scalar returns a boxed
            // bool or null.
            for (var i = 0; i < 200 && !Equals(await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, b.Number), true); i++)
                await Task.Delay(50);
            Assert.Equal(true, await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, b.Number));
            // The remaining agent keeps its membership.
            Assert.Equal(false, await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, a.Number));
        }
        finally
        {
            try { await gateway.LogoutAsync(); } catch { }
            GiveBackGateway();
            await Scalar("delete from chat_conversation where id in (select fkid_conversation from chat_conversation_member where participant_no=$1)", outside);
        }
    }

    [Fact]
    public async Task SendChatRecordReachesItsRecipientsAndIsDeleted()
    {
        await using var a = await ChatClient.New();
        await ChatSwitch.On(a);
        var text = "system notice for " + a.Number;
        // A S_SENDCHAT statistics record has the server send a chat message from the named sender
        // to the listed recipients.
        var record = PhoneSystem.Root.CreateStatistics("S_SENDCHAT");
        record["sender_number"] = "sys" + a.Number;
        record["sender_name"] = "System";
        record["message"] = text;
        record["recipients"] = a.Number;
        record.Save();
        try
        {
            var got = await a.Message(text);
            Assert.Equal(ChatMessageType.CMT_Emergency, got.MessageType);
            // The server deletes the record once the message is sent; this waits up to 100 × 50
            // ms, about five seconds, for it to disappear.
            for (var i = 0; i < 100 && PhoneSystem.Root.GetAllStatisticsRecords("S_SENDCHAT").Any(s => s["message"] == text); i++)
                await Task.Delay(50);
            Assert.DoesNotContain(PhoneSystem.Root.GetAllStatisticsRecords("S_SENDCHAT"), s => s["message"] == text);
        }
        finally
        {
            // The sender number is the agent's number with the sys prefix, so the cleanup finds
            // this conversation by it.
            await Scalar("delete from chat_conversation where id in (select fkid_conversation from chat_conversation_member where participant_no=$1)", "sys" + a.Number);
        }
    }

    [Fact]
    public async Task DeletedExtensionIsTakenOutOfItsChats()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await using var c = await ChatClient.New();
        await ChatSwitch.On(a);
        // A party of two extension numbers with no provider part opens an internal conversation
        // with three members, counting the caller.
        var made = await a.Request<ResponseConversationInfo>(new RequestCreateConversation { Party = $"{b.Number}:{c.Number}", PublicName = "three" });
        var idCnv = made.Conversation.IdConversation!.Value;

        // The same background removal as in the SMS case, here for an internal chat: only the
        // deleted member is marked removed.
        PhoneSystem.Root.GetDNByNumber(c.Number).Delete();
        for (var i = 0; i < 200 && !Equals(await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, c.Number), true); i++)
            await Task.Delay(50);
        Assert.Equal(true, await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, c.Number));
        Assert.Equal(false, await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, b.Number));
    }

    [Fact]
    public async Task SmsProvidersOfALineReachItsAgentAndOnlyTheGatewayMapsThem()
    {
        await using var a = await ChatClient.New();
        await ChatSwitch.On(a);
        // Sets up a gateway and an external line that has messaging enabled for provider type
        // SMS49, with its DID routed in office hours to the agent's extension.
        var gw = PhoneSystem.Root.CreateGateway();
        gw.Name = "Messaging " + a.Number;
        var line = PhoneSystem.Root.GetTenant().CreateExternalLine(gw, "8" + a.Number);
        line.DIDNumbers = "5550" + a.Number;
        line.SetProperty("MESSAGING_ENABLED", "1");
        line.SetProperty("MESSAGING_PROVIDER_TYPE", "SMS49");
        var rule = line.CreateRoutingRule();
        rule.ForwardDestinations.OfficeHoursDestination = new DestinationStruct(DestinationType.Extension, PhoneSystem.Root.GetDNByNumber(a.Number));
        line.RoutingRules = [rule];
        line.Save();
        var gateway = await Gateway();
        try
        {
            // The encoded provider is the line's DID followed by the lower-cased provider type:
            // for agent number N it is 5550N.sms49.
            var encoded = "5550" + a.Number + ".sms49";
            // The agent is sent the provider list without asking for it. The test waits for a list
            // that includes this provider, whose instance name is the gateway's name.
            var mine = await a.WaitFor<ResponseAvailableProviders, ProviderInfo>(r => r.Providers.FirstOrDefault(p => p.EncodedProvider == encoded));
            Assert.Equal(gw.Name, mine.InstanceName);
            var asked = await a.Request<ResponseAvailableProviders>(new RequestAvailableProviders());
            Assert.Contains(asked.Providers, p => p.EncodedProvider == encoded && p.ExternalNumber == "5550" + a.Number);

            // Provider mapping is refused to an agent and accepted from the gateway session.
            Assert.Equal(ErrorCodes.NoPermission, (await a.Request<ResponseAcknowledge>(new RequestProviderMapping())).ErrorType);
            Assert.True(Assert.IsType<ResponseAcknowledge>(await gateway.RequestAsync(new RequestProviderMapping())).Success);
        }
        finally
        {
            try { await gateway.LogoutAsync(); } catch { }
            GiveBackGateway();
            line.Delete();
            gw.Delete();
        }
    }

    [Fact]
    public async Task OnlyTheQueuesManagerMonitorsItsChats()
    {
        await using var manager = await ChatClient.New();
        await using var agent = await ChatClient.New();
        await ChatSwitch.On(manager);
        // The queue number is 8 followed by the manager's number, so each manager gets its own
        // queue number.
        var queue = PhoneSystem.Root.GetTenant().CreateQueue("8" + manager.Number);
        queue.Name = "Chat queue " + manager.Number;
        queue.CreateAgent(PhoneSystem.Root.GetDNByNumber(agent.Number));
        queue.CreateManager(PhoneSystem.Root.GetDNByNumber(manager.Number));
        queue.Save();
        try
        {
            // Monitoring can be refused until the server knows the new queue, hence the retry.
            var answer = await RetryUntil(() => manager.Request(new RequestStartChatMonitoring { QueueNumber = queue.Number }), r => r is ResponseChatMonitoring);
            Assert.IsType<ResponseChatMonitoring>(answer);
            // Being an agent of the queue is not enough to monitor it.
            Assert.Equal(ErrorCodes.NoPermission, (await agent.Request<ResponseAcknowledge>(new RequestStartChatMonitoring { QueueNumber = queue.Number })).ErrorType);
            // An extension number that is not a queue is reported as not found rather than
            // refused.
            Assert.Equal(ErrorCodes.ExtensionNotFound, (await manager.Request<ResponseAcknowledge>(new RequestStartChatMonitoring { QueueNumber = agent.Number })).ErrorType);
            Assert.True((await manager.Request<ResponseAcknowledge>(new RequestStopChatMonitoring())).Success);
        }
        finally
        {
            queue.Delete();
        }
    }

    /// <summary>A chat queue of the given agents, managed by <paramref name="manager"/>.</summary>
    static Queue ChatQueue(ChatClient manager, params ChatClient[] agents)
    {
        // Both agents and the manager are added to the queue before a single Save.
        var queue = PhoneSystem.Root.GetTenant().CreateQueue("8" + manager.Number);
        queue.Name = "Chat queue " + manager.Number;
        foreach (var a in agents) queue.CreateAgent(PhoneSystem.Root.GetDNByNumber(a.Number));
        queue.CreateManager(PhoneSystem.Root.GetDNByNumber(manager.Number));
        queue.Save();
        return queue;
    }

    [Fact]
    public async Task QueueChatReachesItsAgentsIsWhisperedToAndTakenOver()
    {
        await using var manager = await ChatClient.New();
        await using var a1 = await ChatClient.New();
        await using var a2 = await ChatClient.New();
        await ChatSwitch.On(manager);
        var queue = ChatQueue(manager, a1, a2);
        var gateway = await Gateway();
        var outside = "1556" + a1.Number;
        try
        {
            // the queue stands for its agents
            var made = Assert.IsType<ResponseConversationInfo>(await RetryUntil(() => gateway.RequestAsync(new RequestCreateConversation { Party = $"{outside}@sms49:{queue.Number}", PublicName = "SMS " + outside }), r => r is ResponseConversationInfo));
            var idCnv = made.Conversation.IdConversation!.Value;
            // Opening the conversation for the queue number records the queue on it and makes both
            // agents local recipients; Order sorts the numbers for comparison.
            Assert.Equal(queue.Number, made.Conversation.QueueNo);
            Assert.Equal([a1.Number, a2.Number], made.Conversation.Recipients.Where(r => r.Recipient.RecipientType == ChatRecipientType.CRT_Local).Select(r => r.Recipient.ExtNumber).Order());
            // A message from one agent reaches the other, since both agents are members.
            Assert.True((await a1.Request<ResponseAcknowledge>(new RequestSendChatMessageToConversation { IdConversation = idCnv, Message = "hello, how can we help?" })).Success);
            await a2.Message("hello, how can we help?");

            // the queue's manager whispers to its agents
            var monitored = Assert.IsType<ResponseChatMonitoring>(await manager.Request(new RequestStartChatMonitoring { QueueNumber = queue.Number }));
            // No retry is needed here, because creating the conversation already waited until the
            // server knew the queue.
            Assert.Contains(monitored.Conversations, c => c.IdConversation == idCnv);
            var whisper = await manager.Request<ResponseAcknowledge>(new RequestWhisperMessage { IdConversation = idCnv, Message = "offer the discount" });
            Assert.True(whisper.Success, whisper.Message);
            // The whisper reaches the agent typed as a whisper, not as a normal message.
            Assert.Equal(ChatMessageType.CMT_Whisper, (await a2.Message("offer the discount")).MessageType);
            // The manager's view of the conversation holds both the agent's message and the
            // whisper; sorting makes the check independent of their order.
            var seen = await manager.Request<ResponseMyMessages>(new RequestGetQMLastMessages { IdConversation = idCnv });
            Assert.Equal(["hello, how can we help?", "offer the discount"], seen.Messages.Select(m => m.Message).Order());

            // one agent takes it over, the other is taken out
            var taken = await a1.Request<ResponseAcknowledge>(new RequestAgentTakesOverChat { IdConversation = idCnv });
            Assert.True(taken.Success, taken.Message);
            // Taking over removes the other agent. That agent is told the conversation was removed
            // and who took it, and its member row is marked removed.
            var removed = await a2.WaitFor<NotificationConversationRemoved, NotificationConversationRemoved>(n => n.IdConversation == idCnv ? n : null);
            Assert.Equal(a1.Number, removed.TakenBy.ExtNumber);
            Assert.Equal(true, await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, a2.Number));
        }
        finally
        {
            // Monitoring is stopped and the gateway logged out with errors ignored, so the gateway
            // is still given back and the queue deleted.
            try { await manager.Request(new RequestStopChatMonitoring()); await gateway.LogoutAsync(); } catch { }
            GiveBackGateway();
            await Scalar("delete from chat_conversation where id in (select fkid_conversation from chat_conversation_member where participant_no=$1)", outside);
            queue.Delete();
        }
    }

    [Fact]
    public async Task ChatTransferredToAQueueReachesItsOtherAgents()
    {
        await using var manager = await ChatClient.New();
        await using var a1 = await ChatClient.New();
        await using var a2 = await ChatClient.New();
        await ChatSwitch.On(manager);
        var queue = ChatQueue(manager, a1, a2);
        var gateway = await Gateway();
        var outside = "1557" + a1.Number;
        try
        {
            var made = Assert.IsType<ResponseConversationInfo>(await gateway.RequestAsync(new RequestCreateConversation { Party = $"{outside}@sms49:{a1.Number}", PublicName = "SMS " + outside }));
            var idCnv = made.Conversation.IdConversation!.Value;

            // once the server has the queue
            Assert.IsType<ResponseChatMonitoring>(await RetryUntil(() => manager.Request(new RequestStartChatMonitoring { QueueNumber = queue.Number }), r => r is ResponseChatMonitoring));
            // A transfer to a queue uses the queue's number as a local recipient. The transferring
            // agent leaves, and the other agent is told.
            var moved = await a1.Request<ResponseAcknowledge>(new RequestTransferChatTo { IdConversation = idCnv, Participant = new ChatRecipient { ExtNumber = queue.Number, RecipientType = ChatRecipientType.CRT_Local } });
            Assert.True(moved.Success, moved.Message);
            var handed = await a2.WaitFor<NotificationChatTransferred, NotificationChatTransferred>(n => n.PartyInfo?.IdConversation == idCnv ? n : null);
            Assert.Equal(a1.Number, handed.TransferredBy.ExtNumber);
            Assert.Equal(true, await Scalar("select is_removed from chat_conversation_member where fkid_conversation=$1 and participant_no=$2", idCnv, a1.Number));
        }
        finally
        {
            try { await manager.Request(new RequestStopChatMonitoring()); await gateway.LogoutAsync(); } catch { }
            GiveBackGateway();
            await Scalar("delete from chat_conversation where id in (select fkid_conversation from chat_conversation_member where participant_no=$1)", outside);
            queue.Delete();
        }
    }

    /// <summary>Asks again (the server takes a new queue in on its event thread) until the answer passes.</summary>
    static async Task<ProtoBuf.IExtensible> RetryUntil(Func<Task<ProtoBuf.IExtensible>> ask, Func<ProtoBuf.IExtensible, bool> done)
    {
        ProtoBuf.IExtensible answer = null;
        // Tries at most 100 times, 100 ms apart, which is about ten seconds plus the time the
        // requests take.
        for (var i = 0; i < 100; i++)
        {
            answer = await ask();
            if (done(answer)) break;
            await Task.Delay(100);
        }
        // The last answer is returned even when it never passed, so the caller's type assertion
        // shows what came back.
        return answer;
    }
}
