/*
 * Tests a website visitor's chat with an extension end to end. Each test creates a website link
 * (an S_WEBSITELINK statistics record) routed to a fresh extension and logs a visitor in through
 * the management console's c2clogin endpoint. The visitor's own client channel then sends the
 * extension a chat message. The extension ends the visitor's session by disconnecting or
 * blacklisting it, and a repeated request shows the session is gone. The link is deleted in a
 * finally block, so a failing assertion leaves none behind.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// A website visitor (067's c2clogin on a website link of the extension) chatting with the
/// extension, who disconnects the visitor.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class AnonymousTests
{
    /// <summary>
    /// Shape of c2clogin's JSON answer; only sessionId and pass are used, as the arguments of the
    /// token log-in.
    /// </summary>
    sealed record C2cLogin(string pass, string sessionId, string token);

    [Fact]
    public async Task VisitorChatsAndIsDisconnectedByTheAgent()
    {
        await using var b = await ChatClient.New();
        await ChatSwitch.On(b);
        // The route is "web" plus 10 hex digits of a new Guid, unique per run, so the link never
        // meets one left by an earlier run.
        var route = "web" + Guid.NewGuid().ToString("N")[..10];
        var link = PhoneSystem.Root.CreateStatistics("S_WEBSITELINK", route);
        // pv_dn names b's number; the test relies on this to bring the visitor's message to b's
        // stream.
        link["pv_dn"] = b.Number;
        link["pv_cors"] = "";
        link.update();
        try
        {
            using var http = Part067.ManagementConsoleHost.Client();
            var login = await http.GetFromJsonAsync<C2cLogin>($"MyPhone/c2clogin?c2cid={route}&login=true&displayname=Visitor");
            var visitor = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
            visitor.LoginWithToken(MyPhoneHost.Url, login.sessionId, login.pass);

            // The visitor's channel is polled until it reports itself connected, before anything
            // is sent on it.
            await Fixtures.Until(() => Task.FromResult(visitor.IsConnected), c => c);
            var sent = await visitor.RequestAsync(new RequestSendChatMessage { Message = "hello from a visitor", Recipients = { new ChatRecipient { ExtNumber = b.Number } } });
            // If Success is false, the acknowledgement's Message is shown as the failure text.
            Assert.True(Assert.IsType<ResponseAcknowledge>(sent).Success, (sent as ResponseAcknowledge)?.Message);
            Assert.NotNull((await b.Message("hello from a visitor")).IdConversation);

            // only a visitor's session is disconnected
            Assert.Equal(ErrorCodes.NoPermission, (await b.Request<ResponseAcknowledge>(new RequestDisconnectAnonymous { SessionId = b.Channel.SessionId })).ErrorType);
            // The visitor's session, taken from the c2clogin answer, is accepted for
            // disconnection; only this request sets IsHandled.
            Assert.True((await b.Request<ResponseAcknowledge>(new RequestDisconnectAnonymous { SessionId = login.sessionId, IsHandled = true })).Success);
            // Asking again for the same session proves the previous request removed the visitor's
            // client.
            Assert.Equal("Cannot find client (or already closed)", (await b.Request<ResponseAcknowledge>(new RequestDisconnectAnonymous { SessionId = login.sessionId })).Message);
        }
        finally
        {
            link.Delete();
        }
    }

    [Fact]
    public async Task BlacklistedVisitorsChatIsClosedAndTheVisitorDisconnected()
    {
        await using var b = await ChatClient.New();
        await ChatSwitch.On(b);
        var route = "web" + Guid.NewGuid().ToString("N")[..10];
        var link = PhoneSystem.Root.CreateStatistics("S_WEBSITELINK", route);
        link["pv_dn"] = b.Number;
        link["pv_cors"] = "";
        link.update();
        try
        {
            using var http = Part067.ManagementConsoleHost.Client();
            var login = await http.GetFromJsonAsync<C2cLogin>($"MyPhone/c2clogin?c2cid={route}&login=true&displayname=Visitor");
            var visitor = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
            visitor.LoginWithToken(MyPhoneHost.Url, login.sessionId, login.pass);
            await Fixtures.Until(() => Task.FromResult(visitor.IsConnected), c => c);
            Assert.IsType<ResponseAcknowledge>(await visitor.RequestAsync(new RequestSendChatMessage { Message = "spam from a visitor", Recipients = { new ChatRecipient { ExtNumber = b.Number } } }));
            // The conversation id, read from b's stream, is what the chat_results row is looked up
            // by.
            var idCnv = (await b.Message("spam from a visitor")).IdConversation!.Value;

            // A 5-minute blacklist is expected both to close the chat and to drop the visitor's
            // session, as the next two assertions check.
            Assert.True((await b.Request<ResponseAcknowledge>(new RequestBlacklistAnonymous { SessionId = login.sessionId, Reason = "spam", ForMinutes = 5 })).Success);
            Assert.Equal((int)ExternalChatCloseReason.ECCR_BlockedByExtension, await Fixtures.Scalar<int>("select close_reason from chat_results where fkid_conversation=$1", idCnv));
            // A second blacklist of the same session finds no client, which shows the visitor was
            // disconnected.
            Assert.Equal("Cannot find client (or already closed)", (await b.Request<ResponseAcknowledge>(new RequestBlacklistAnonymous { SessionId = login.sessionId })).Message);
        }
        finally
        {
            link.Delete();
        }
    }
}
