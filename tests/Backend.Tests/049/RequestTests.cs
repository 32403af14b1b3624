/*
 * Each test sends one request through a logged-in client and checks its effect where it shows: the
 * reply's server time, a field of the extension, core command records added after a count taken
 * beforehand, or lines in the WebRTC handler's log.
 */
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

[Collection(Part067.ManagementConsoleCollection.Name)]
public class RequestTests
{
    [Fact]
    public async Task ServerTimeIsNow()
    {
        await using var a = await Client.LogIn();
        // Two seconds of slack on each side allow for clock and transit differences.
        var before = System.DateTime.UtcNow.AddSeconds(-2);
        var reply = await a.Request<ResponseServerTime>(new RequestServerTime());
        var sent = (System.DateTime)reply.SentAtServerLocalUTCtime;
        Assert.InRange(sent, before, System.DateTime.UtcNow.AddSeconds(2));
    }

    [Fact]
    public async Task StatusChangeLandsInTheConfiguration()
    {
        await using var a = await Client.LogIn();
        var reply = await a.Request<ResponseAcknowledge>(new RequestChangeStatus { FirstName = "Changed" });
        Assert.True(reply.Success, reply.Message);
        Assert.Equal("Changed", ((Extension)PhoneSystem.Root.GetDNByNumber(a.Number)).FirstName);
    }

    [Fact]
    public async Task MakeCallIsRecordedAsACoreCommand()
    {
        await using var a = await Client.LogIn();
        // Only commands after this count are searched, which relies on new core commands being
        // appended at the end of GetAll.
        var count = PhoneSystem.Root.GetAll<CoreCommand>().Length;
        // The reply is not checked; only the recorded command matters.
        var reply = await a.Channel.RequestAsync(new RequestMakeCall { Destination = "49998" });
        Assert.Contains(PhoneSystem.Root.GetAll<CoreCommand>().Skip(count), c => c.Args.Values.Contains("49998"));
    }

    [Fact]
    public async Task DropCallOfTheUsersConnectionIsRecordedAsACoreCommand()
    {
        await using var a = await Client.LogIn();
        // The client must be connected within 10 seconds.
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await a.Request<ResponseAcknowledge>(new RequestMyInfo());
        var leg = new ActiveConnection
        {
            CallID = Random.Shared.Next(490000, 499999), CallConnectionID = 1, DN = PhoneSystem.Root.GetDNByNumber(a.Number),
            ExternalParty = "49997", IsOutbound = true, Status = ConnectionStatus.Connected,
        };
        leg.Save();
        try
        {
            // The server sends the connection's client-side Id in the extension info, and the drop
            // request needs that Id.
            var info = await a.WaitFor<MyExtensionInfo>(m => m.Connections?.Items.Any(c => c.CallId == leg.CallID) == true);
            var local = info.Connections.Items.First(c => c.CallId == leg.CallID);
            var count = PhoneSystem.Root.GetAll<CoreCommand>().Length;
            var ack = await a.Request<ResponseAcknowledge>(new RequestDropCall { LocalConnectionId = local.Id, IsLocal = true });
            Assert.True(ack.Success, ack.Message);
            // The Drop command must carry the leg's CallID as a decimal string.
            Assert.Contains(PhoneSystem.Root.GetAll<CoreCommand>().Skip(count), c => c.Name == "Drop" && c.Args["callid"] == leg.CallID.ToString());
        }
        finally
        {
            // GetByID can return null here, hence the null check before Delete.
            PhoneSystem.Root.GetByID<ActiveConnection>(leg.ID)?.Delete();
        }
    }

    [Fact]
    public async Task RegisteringTheWebRTCEndpointMakesALineInTheMediaHandler()
    {
        await using var a = await Client.LogIn();
        var log = Path.Combine(Path.GetTempPath(), $"webrtc49-{Guid.NewGuid():N}.log");
        // the handler is started again with this log when its settings change
        using (Fixtures.Parameters(("ALLOW_MYPHONE_WEBRTC_ENDPOINT", "1"), ("WEBRTC_EXTENDED_LOG_LEVEL", "1"), ("WEBRTC_EXTENDED_LOG", log)))
        {
            try
            {
                // The handler is ready once its log exists and contains "Initialize".
                await Fixtures.Until(() => Task.FromResult(File.Exists(log) && File.ReadAllText(log).Contains("Initialize")), ok => ok);
                var ack = await a.Request<ResponseAcknowledge>(new RequestRegisterWebRTCEndpoint { register = true });
                Assert.True(ack.Success, ack.Message);
                var lines = File.ReadAllLines(log);
                Assert.Contains(lines, l => l.StartsWith("Line ") && l.Contains(a.Number));
                Assert.Contains(lines, l => l.StartsWith("Register ") && l.Contains(a.Number));
            }
            finally
            {
                // Unregistering is sent without checking the reply, so cleanup goes on to delete
                // the log.
                await a.Channel.RequestAsync(new RequestRegisterWebRTCEndpoint { register = false });
                File.Delete(log);
            }
        }
    }
}
