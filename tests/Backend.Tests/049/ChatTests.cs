/*
 * Checks chat between users logged in to a running server: delivery and read state, refusals when
 * chat is off or the wrong user acts, reads of a conversation, templates, file tokens and
 * forwarding. Most steps go through ChatClient requests and stream waits. The takeover and close
 * tests also write chat rows through the host's NpgsqlDataSource, and the close test calls server
 * methods found by reflection. Rows and groups made here are removed in finally blocks, and chat
 * is switched back on after the test that disables it. The collection attribute keeps these tests
 * apart from the collection's others, which share configuration parameters.
 */
using Microsoft.Extensions.DependencyInjection;
using MyPhone.Notifications;
using MyPhoneServer.Common;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// Chat between logged-in users through the test host: messages, their delivery state, the
/// conversation's reads and the chat switch.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class ChatTests
{
    [Fact]
    public async Task MessageReachesTheRecipientsStreamAndItsReadStateTheSender()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);

        // The sender addresses b by extension number only.
        var ack = await a.Request<ResponseAcknowledge>(new RequestSendChatMessage { Message = "hello from a", Recipients = { new ChatRecipient { ExtNumber = b.Number } } });
        Assert.True(ack.Success, ack.Message);

        // b's copy must name a as its sender and carry an id; that id is what a's status
        // notification refers to.
        var got = await b.Message("hello from a");
        Assert.Equal(a.Number, got.SenderNumber);
        Assert.NotNull(got.Id);

        // Marking the message received on b's side is all it takes for a to see it both delivered
        // and read.
        Assert.True((await b.Request<ResponseAcknowledge>(new RequestSetChatReceived { Items = { got.Id } })).Success);
        // IdMessage is a collection in the status notification, so the match is by membership, not
        // equality.
        var status = await a.WaitFor<NotificationChatMessageStatus, NotificationChatMessageStatus>(s => s.IdMessage.Contains(got.Id) ? s : null);
        Assert.Equal(ChatDeliveryStatus.CDS_Delivered, status.RecipientStatus.Delivery);
        Assert.True(status.RecipientStatus.IsRead);
    }

    [Fact]
    public async Task ChatWhileDisabledIsRefused()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        try
        {
            // Turns chat off in the configuration. The finally block calls ChatSwitch.On again
            // even when an assertion fails, so the next test does not start with chat off.
            SOLLAVEX.Configuration.PhoneSystem.Root.SetParameter("CHAT_IS_ENABLED", "0");
            // Waits through ChatSwitch.UntilAllowed with false before sending, so the refusal
            // checked below is tied to the switch being off.
            await ChatSwitch.UntilAllowed(a, false);
            var ack = await a.Request<ResponseAcknowledge>(new RequestSendChatMessage { Message = "not sent", Recipients = { new ChatRecipient { ExtNumber = b.Number } } });
            Assert.False(ack.Success);
            // The ChatIsDisabled error code tells this refusal apart from a permission error.
            Assert.Equal(ErrorCodes.ChatIsDisabled, ack.ErrorType);
        }
        finally
        {
            await ChatSwitch.On(a);
        }
    }
    /// <summary>
    /// Resolved from the test host's services on each access; the tests open their own connections
    /// from it.
    /// </summary>
    static NpgsqlDataSource Db => MyPhoneHost.Host.Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>A conversation between two users, made by a first message; its id.</summary>
    static async Task<int> Conversation(ChatClient a, ChatClient b, string text)
    {
        Assert.True((await a.Request<ResponseAcknowledge>(new RequestSendChatMessage { Message = text, Recipients = { new ChatRecipient { ExtNumber = b.Number } } })).Success);
        // IdConversation is nullable on the message; the received first message is expected to
        // carry one.
        return (await b.Message(text)).IdConversation!.Value;
    }

    [Fact]
    public async Task ReadsUnreadCountAndEventsOfTheConversation()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        var idCnv = await Conversation(a, b, "first of a");
        // a's own copy of its message, taken from a's stream; its id is the one b fetches by id
        // below.
        var sent = await a.Message("first of a");

        var mine = await a.Request<ResponseMyMessages>(new RequestGetMyLastMessages { IdConversation = idCnv, Count = 10 });
        Assert.Contains(mine.Messages, m => m.Message == "first of a");

        var byId = await b.Request<ResponseMyMessages>(new RequestGetMessages { Ids = { sent.Id } });
        Assert.Equal("first of a", Assert.Single(byId.Messages).Message);

        var parties = await a.Request<ResponseMyChatParties>(new RequestMyChatParties { Count = 50 });
        Assert.Contains(parties.Participants, p => p.IdConversation == idCnv);

        // OnlyNew gives b's unread messages. Exactly one of them is in this conversation, and it
        // came from a.
        var news = await b.Request<ResponseMyMessages>(new RequestGetMyMessages { OnlyNew = true });
        Assert.Equal(a.Number, Assert.Single(news.Messages, m => m.IdConversation == idCnv).SenderNumber);

        var unread = await b.Request<ResponseUnreadMessagesCount>(new RequestUnreadMessagesCount());
        // Exactly one unread message for b in this conversation, since nothing in this test marks
        // it received.
        Assert.Equal(1, unread.Items.Single(i => i.IdConversation == idCnv).Count);

        // The conversation's events, as read by a, include the first message with a as its sender.
        var events = await a.Request<ResponseConversationEvents>(new RequestGetConversationEvents { IdConversation = idCnv });
        Assert.Contains(events.Events, e => e.Message == "first of a" && e.Sender?.ExtNumber == a.Number);
    }

    [Fact]
    public async Task TransferToOneselfIsRefused()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        var idCnv = await Conversation(a, b, "transfer me");

        // a asks to transfer the conversation to its own extension and is refused with
        // NoPermission.
        var ack = await a.Request<ResponseAcknowledge>(new RequestTransferChatTo { IdConversation = idCnv, Participant = new ChatRecipient { ExtNumber = a.Number } });
        Assert.False(ack.Success);
        Assert.Equal(ErrorCodes.NoPermission, ack.ErrorType);
    }

    [Fact]
    public async Task TakeOverOfAChatAnotherAgentHoldsIsRefused()
    {
        await using var a = await ChatClient.New();
        await ChatSwitch.On(a);
        await using var conn = await Db.OpenConnectionAsync();
        // Inserts an external conversation directly; $1 fills both party and cnv_gid. The party
        // and queue values are built from a's number.
        await using var make = new NpgsqlCommand(@"insert into chat_conversation (party, is_external, queue_no, cnv_gid) values ($1, true, $2, $1) returning id", conn);
        make.Parameters.Add(new NpgsqlParameter { Value = "cnv49-takeover-" + a.Number });
        make.Parameters.Add(new NpgsqlParameter { Value = "q49-" + a.Number });
        var idCnv = (int)(await make.ExecuteScalarAsync())!;
        try
        {
            // Adds a moderator member under another participant number. Its returned id is then
            // written to taken_by_member_id, so the conversation counts as taken by that member.
            await using var agent = new NpgsqlCommand(@"insert into chat_conversation_member (fkid_conversation, participant_no, participant_pbx, type, moderator) values ($1, 'other-agent', '', 0, true) returning id;", conn);
            agent.Parameters.Add(new NpgsqlParameter { Value = idCnv });
            var idAgent = (int)(await agent.ExecuteScalarAsync())!;
            await using var take = new NpgsqlCommand("update chat_conversation set taken_by_member_id=$1 where id=$2", conn);
            take.Parameters.Add(new NpgsqlParameter { Value = idAgent });
            take.Parameters.Add(new NpgsqlParameter { Value = idCnv });
            await take.ExecuteNonQueryAsync();

            // a's takeover is refused as an invalid operation, with a message naming another user.
            var ack = await a.Request<ResponseAcknowledge>(new RequestAgentTakesOverChat { IdConversation = idCnv });
            Assert.False(ack.Success);
            Assert.Equal(ErrorCodes.InvalidOperation, ack.ErrorType);
            Assert.Contains("Another user", ack.Message);
        }
        finally
        {
            // Runs whether or not the assertions passed, and deletes only the conversation row by
            // its id.
            await using var drop = new NpgsqlCommand("delete from chat_conversation where id=$1", conn);
            drop.Parameters.Add(new NpgsqlParameter { Value = idCnv });
            await drop.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task CloseByMemberGidIsAllowedToTheConversationsAgentOnly()
    {
        // The same GUID is set as EXTGUID on a's extension and as member_gid on a's member row
        // below. b has no member row.
        var agentGid = Guid.NewGuid().ToString();
        await using var a = await ChatClient.New(e => e.SetProperty("EXTGUID", agentGid));
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        await using var conn = await Db.OpenConnectionAsync();
        await using var make = new NpgsqlCommand("insert into chat_conversation (party, is_external, cnv_gid) values ($1, true, $1) returning id", conn);
        make.Parameters.Add(new NpgsqlParameter { Value = "cnv49-close-" + a.Number });
        var idCnv = (int)(await make.ExecuteScalarAsync())!;
        var visitorGid = Guid.NewGuid().ToString();
        try
        {
            // The element type of this array of (sql, values) pairs comes from the first tuple, so
            // the collection expression in the second becomes an object array. The second
            // statement adds a as a type 0 member with the agent GUID, and a visitor as type 3
            // with its own GUID.
            foreach (var (sql, values) in new[] { ("insert into chat_results (fkid_conversation) values ($1)", new object[] { idCnv }),
                ("insert into chat_conversation_member (fkid_conversation, participant_no, type, member_gid) values ($1, $2, 0, $3), ($1, 'visitor', 3, $4)", [idCnv, a.Number, agentGid, visitorGid]) })
            {
                await using var insert = new NpgsqlCommand(sql, conn);
                foreach (var v in values)
                    insert.Parameters.Add(new NpgsqlParameter { Value = v });
                await insert.ExecuteNonQueryAsync();
            }

            var server = typeof(ResponseAcknowledge).Assembly;
            // Picks the CloseExternalConversation overload whose first parameter is an
            // NpgsqlConnection; Single throws unless exactly one overload matches.
            var mayClose = server.GetType("MyPhoneServer.Common.ChatManager").GetMethods().Single(m => m.Name == "CloseExternalConversation" && m.GetParameters()[0].ParameterType == typeof(NpgsqlConnection));
            // Found with the NonPublic and Static binding flags, so the method is a non-public
            // static one.
            var clientsOf = server.GetType("MyPhoneServer.Common.ClientManager").GetMethod("GetClientsByDnId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            async Task<bool> MayClose(string number)
            {
                // The first client the server holds for the extension's DN id; First throws if the
                // user has none.
                var client = ((IEnumerable<object>)clientsOf.Invoke(null, [PhoneSystem.Root.GetDNByNumber(number).ID])).First();
                // Passes the test's open connection, the visitor's GUID, a close reason, that
                // client and no cancellation, then awaits the boolean result.
                return await (Task<bool>)mayClose.Invoke(null, [conn, visitorGid, ExternalChatCloseReason.ECCR_BlockedByExtension, client, CancellationToken.None]);
            }
            // a, the conversation's agent member, gets true; b, with no member row, gets false.
            Assert.True(await MayClose(a.Number));
            Assert.False(await MayClose(b.Number));
        }
        finally
        {
            await using var drop = new NpgsqlCommand("delete from chat_conversation where id=$1", conn);
            drop.Parameters.Add(new NpgsqlParameter { Value = idCnv });
            await drop.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task TemplateCategoriesAndTemplatesOfTheUsersGroup()
    {
        // A group made for this test: a joins it with the managers role and b with the users role.
        // The finally block deletes the group.
        var group = PhoneSystem.Root.GetTenant().CreateGroup("Chat templates 49", []);
        group.Save();
        var name = "Greetings " + Guid.NewGuid().ToString("N");
        try
        {
            await using var a = await ChatClient.New(e => e.GroupMembership = [group.CreateGroupMember(e, "<role name=\"managers\"/>")]);
            await using var b = await ChatClient.New(e => e.GroupMembership = [group.CreateGroupMember(e, "<role name=\"users\"/>")]);
            await ChatSwitch.On(a);
            // A manager adds a category owned by the group. b, with the users role, can then read
            // it but is refused when it tries to add one.
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestUpdateCategory { Action = ActionType.Inserted, Category = new ChatTemplateCategory { Name = name, OwnerDn = group.Number, OrderIndex = 1 } })).Success);
            var cats = await b.Request<ResponseGetChatTemplateCategories>(new RequestGetChatTemplateCategories());
            var cat = Assert.Single(cats.Categories, c => c.Name == name);

            var denied = await b.Request<ResponseAcknowledge>(new RequestUpdateCategory { Action = ActionType.Inserted, Category = new ChatTemplateCategory { Name = name + " b", OwnerDn = group.Number, OrderIndex = 2 } });
            Assert.Equal(ErrorCodes.NoPermission, denied.ErrorType);

            // The language row is written straight into chattemplate_language under the unique
            // test name, so the Single lookup below finds only this row.
            await using (var conn = await Db.OpenConnectionAsync())
            await using (var addLanguage = new NpgsqlCommand("insert into chattemplate_language (name, locale_id, icon, order_index) values ($1, 'en', '', 0)", conn))
            {
                addLanguage.Parameters.Add(new NpgsqlParameter { Value = name });
                await addLanguage.ExecuteNonQueryAsync();
            }
            var lang = (await a.Request<ResponseGetChatTemplateLanguages>(new RequestGetChatTemplateLanguages())).Languages.Single(l => l.Name == name);
            // The template is built from the category id and language id as read back from the
            // server.
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestUpdateChatTemplate { Action = ActionType.Inserted, Template = new ChatTemplate { IdCategory = cat.Id, IdLanguage = lang.Id, Name = name, Template = "Hello, how can I help?" } })).Success);
            var templates = await b.Request<ResponseGetChatTemplates>(new RequestGetChatTemplates { IdCategory = cat.Id });
            Assert.Equal("Hello, how can I help?", Assert.Single(templates.Templates).Template);

            // Deleting the category is one of the checks; the finally block still removes any rows
            // left under this name.
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestUpdateCategory { Action = ActionType.Deleted, Category = new ChatTemplateCategory { Id = cat.Id } })).Success);
        }
        finally
        {
            group.Delete();
            await using var conn = await Db.OpenConnectionAsync();
            // Deletes templates first, then categories, then languages, the reverse of the order
            // they were made in.
            foreach (var sql in new[] { "delete from chattemplate where name=$1", "delete from chattemplate_category where name=$1", "delete from chattemplate_language where name=$1" })
            {
                await using var drop = new NpgsqlCommand(sql, conn);
                drop.Parameters.Add(new NpgsqlParameter { Value = name });
                await drop.ExecuteNonQueryAsync();
            }
        }
    }

    [Fact]
    public async Task UnknownFileTokenFindsNoFile()
    {
        await using var a = await ChatClient.New();
        // A token built from the user's number that was never issued; the lookup returns null for
        // it.
        Assert.Null(await ChatFilesManager.GetFileByToken("no-such-token-" + a.Number));
    }
    [Fact]
    public async Task ForwardedMessageReachesTheOtherConversation()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await using var c = await ChatClient.New();
        await ChatSwitch.On(a);
        // a's own copy of the first message supplies the source id, and the conversation with c is
        // the destination.
        await Conversation(a, b, "to be forwarded");
        var original = await a.Message("to be forwarded");
        var toC = await Conversation(a, c, "hello c");

        var ack = await a.Request<ResponseAcknowledge>(new RequestForwardChatMessage { SrcIdMessage = original.Id, DstIdConversation = toC });
        Assert.True(ack.Success, ack.Message);
        // The forwarded copy arrives in c's conversation with a as its sender.
        var forwarded = await c.WaitFor<ResponseMyMessages, ChatMessage>(r => r.Messages.FirstOrDefault(m => m.Message == "to be forwarded" && m.IdConversation == toC));
        Assert.Equal(a.Number, forwarded.SenderNumber);
    }
}
