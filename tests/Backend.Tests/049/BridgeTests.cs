/*
 * Tests the server's side of external lines that other programs log in to as clients: a
 * web-meeting gateway and a line to another phone system. The nested Line type creates a gateway
 * and an external line with given properties. It logs in with the client library until
 * authenticated, collects every message pushed on its stream, and deletes both on disposal. Tests
 * drive a line through Request and read pushed state with WaitFor, usually after MyInfo has asked
 * for the stream's starting state. They also check that ordinary users get NoPermission for the
 * requests meant for lines.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using ProtoBuf;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// External lines that other programs log in as: a web-meeting gateway line (WEBRTC_ACTIVE_BRIDGE=1,
/// WmBridge) and a line to another phone system (Bridges), each logged in with the client library.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class BridgeTests
{
    /// <summary>An external line of its own gateway, with the client library logged in as it.</summary>
    sealed class Line : IAsyncDisposable
    {
        public ExternalLine Dn { get; private init; }
        public IClientChannel Channel { get; private set; }
        public LoginInfo Info { get; private set; }
        /// <summary>
        /// Holds every message pushed on any channel this line has opened, in arrival order; it is
        /// never cleared, so WaitFor also finds messages that came before it was called.
        /// </summary>
        readonly List<IExtensible> events = [];
        /// <summary>
        /// Completed by the first Connected event of any of the line's channels; MyInfo waits on
        /// it.
        /// </summary>
        readonly TaskCompletionSource connected = new();
        Gateway gateway;

        public static async Task<Line> Open(GatewayType type, params (string Name, string Value)[] properties)
        {
            var ps = PhoneSystem.Root;
            var gw = ps.CreateGateway();
            gw.Type = type;
            gw.Save();
            // The line's number is 8 followed by 7 random digits from 1000000 to 9999999, e.g.
            // 84521307.
            var dn = ps.GetTenant().CreateExternalLine(gw, "8" + Random.Shared.Next(1000000, 9999999));
            // A fresh password per line, "pw" plus 8 hex digits, which tests reuse and spoil with
            // an extra "x" to try wrong log-ins.
            dn.AuthPassword = "pw" + Guid.NewGuid().ToString("N")[..8];
            foreach (var (name, value) in properties) dn.SetProperty(name, value);
            dn.Save();
            var line = new Line { Dn = dn, gateway = gw };
            // the server takes the new line in on its event thread
            for (var i = 0; i < 50 && line.Channel?.IsAuthenticated != true; i++)
            {
                // Up to 50 tries 200 ms apart, about 10 s. Channel is null before the first try,
                // so the loop runs at least once. If no try succeeds, the line is still returned
                // unauthenticated, and the tests' IsAuthenticated assertions report it.
                await Task.Delay(200);
                await line.LogIn(dn.AuthPassword);
            }
            return line;
        }

        public async Task LogIn(string password)
        {
            // Each call makes a new channel and replaces Channel and Info, so after a refused
            // log-in Channel is the refused channel, which the wrong-password checks rely on.
            Channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
            // Messages are added under the list's lock because WaitFor reads the list at the same
            // time.
            Channel.ServerEvent += (_, m) => { lock (events) events.Add(m); };
            // TrySetResult, since several channels of the same line may each raise Connected.
            Channel.Connected += (_, _) => connected.TrySetResult();
            Info = await Channel.LoginAsync(Dn.Number, password);
        }

        public async Task<T> Request<T>(IExtensible request) where T : class, IExtensible
        {
            var reply = await Channel.RequestAsync(request);
            // A reply of another type throws, naming that type and, for an acknowledgement, its
            // message; tests expecting an error therefore ask for ResponseAcknowledge.
            return reply as T ?? throw new InvalidOperationException($"{reply?.GetType().Name}: {(reply as ResponseAcknowledge)?.Message}");
        }

        /// <summary>Asks for the state the line's stream starts with (once the stream runs).</summary>
        public async Task MyInfo()
        {
            // Waits at most 10 s for a channel to connect, then throws TimeoutException.
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True((await Request<ResponseAcknowledge>(new RequestMyInfo())).Success);
        }

        public async Task<T> WaitFor<T>(Func<T, bool> test) where T : class, IExtensible
        {
            // 200 looks 50 ms apart give about 10 s before TimeoutException; the earliest matching
            // message wins.
            for (var i = 0; i < 200; i++)
            {
                lock (events)
                    if (events.OfType<T>().FirstOrDefault(test) is { } found) return found;
                await Task.Delay(50);
            }
            throw new TimeoutException($"no {typeof(T).Name} on the line's stream");
        }

        public async ValueTask DisposeAsync()
        {
            // A failed logout is ignored so that the line and its gateway are still deleted, the
            // line first.
            try { await Channel.LogoutAsync(); } catch { }
            Dn.Delete();
            gateway.Delete();
        }
    }

    /// <summary>
    /// WMCM_VERSION is set to 7 so that the parameters pushed to the gateway can be recognised by
    /// that value.
    /// </summary>
    static Task<Line> MeetingGateway() => Line.Open(GatewayType.WebMeetingBridge, ("WEBRTC_ACTIVE_BRIDGE", "1"), ("WMCM_VERSION", "7"));

    /// <summary>A scheduled meeting (S_SCHEDULEDCONF) whose target is the extension.</summary>
    static Statistics Meeting(string target)
    {
        var stat = PhoneSystem.Root.CreateStatistics("S_SCHEDULEDCONF", "m" + Guid.NewGuid().ToString("N")[..12]);
        stat["name"] = "meeting of " + target;
        stat["target"] = target;
        // Start and end are both one hour ahead in UTC, written as yyyy-MM-dd HH:mm:ss with the
        // colons escaped for the format string.
        stat["endat"] = stat["startat"] = System.DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd HH\\:mm\\:ss");
        stat.update();
        return stat;
    }

    [Fact]
    public async Task MeetingGatewayGetsParametersMeetingsAndPollings()
    {
        await using var line = await MeetingGateway();
        Assert.True(line.Channel.IsAuthenticated, line.Info?.ValidationMessage);
        using var meeting = Meeting("49999");
        using var poll = PhoneSystem.Root.CreateStatistics("S_WMPOLLING", "p" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            poll["owner"] = "49999";
            poll["pv_question"] = "which day?";
            poll.update();
            await line.MyInfo();

            var prms = await line.WaitFor<WmBridgeParameters>(p => p.Parameters.Any(x => x.Name == "WMCM_VERSION"));
            // Single throws if a parameter is missing or sent twice, so each lookup also checks it
            // occurs exactly once.
            string Value(string name) => prms.Parameters.Single(x => x.Name == name).Value;
            Assert.Equal("7", Value("WMCM_VERSION"));
            // the free licence (the licence server refuses): no facility, no participants, no expiry
            Assert.Equal("0", Value("WM_MAXPARTICIPANTS"));
            Assert.Null(Value("FACILITYID"));
            Assert.Null(Value("MAINTENANCEEXPIRATION"));

            // Waits until a MeetingRows message includes the new meeting, then checks its target
            // came through.
            var rows = await line.WaitFor<MeetingRows>(r => r.Rows.Any(x => x.Id == meeting.ID));
            Assert.Equal("49999", rows.Rows.Single(x => x.Id == meeting.ID).Target);
            var polls = await line.WaitFor<WmPollings>(p => p.Pollings.Any(x => x.Id == poll.ID));
            Assert.Equal("which day?", polls.Pollings.Single(x => x.Id == poll.ID).Fields.Single(f => f.Name == "pv_question").Value);

            // a wrong password is refused
            await using var other = await MeetingGateway();
            // Open already logged this second gateway in with its right password; the new channel
            // with a wrong one must stay unauthenticated.
            await other.LogIn(other.Dn.AuthPassword + "x");
            Assert.False(other.Channel.IsAuthenticated);
        }
        finally
        {
            meeting.Delete();
            poll.Delete();
        }
    }

    [Fact]
    public async Task MeetingIsClosedThroughTheGatewayAndItsDocumentsKept()
    {
        await using var line = await MeetingGateway();
        await using var a = await Client.LogIn();
        using var meeting = Meeting(a.Number);
        try
        {
            await line.MyInfo();
            await line.WaitFor<MeetingRows>(r => r.Rows.Any(x => x.Id == meeting.ID));

            // The user's close request carries no Id; the gateway is then expected to receive a
            // RequestCloseMeeting bearing the id of the meeting that targets a.
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestCloseMeeting())).Success);
            await line.WaitFor<RequestCloseMeeting>(c => c.Id == meeting.ID);
            // only users close meetings
            Assert.Equal(ErrorCodes.NoPermission, (await line.Request<ResponseAcknowledge>(new RequestCloseMeeting { Id = meeting.ID })).ErrorType);

            var docs = "[{\"name\":\"slides.pdf\"}]";
            // The documents JSON is passed as a plain string and must come back unchanged in
            // pv_documents, with the target left as it was.
            Assert.True((await line.Request<ResponseAcknowledge>(new RequestUpdateMeetingDocuments { Id = meeting.ID, Documents = docs })).Success);
            using (var stored = PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", meeting.ID))
            {
                Assert.Equal(docs, stored["pv_documents"]);
                Assert.Equal(a.Number, stored["target"]);
            }
            // int.MaxValue names no meeting, so this update is expected to fail.
            var unknown = await line.Request<ResponseAcknowledge>(new RequestUpdateMeetingDocuments { Id = int.MaxValue, Documents = docs });
            Assert.False(unknown.Success);
        }
        finally
        {
            meeting.Delete();
        }
    }

    [Fact]
    public async Task TranscriptionFromTheGatewayIsWrittenIntoRecordings()
    {
        await using var line = await MeetingGateway();
        // A bare recordings row inserted directly, with participant id 0; its id is what the
        // transcription refers to.
        var id = await Fixtures.Scalar<int>("insert into recordings (cl_participants_id, recording_url, start_time, end_time) values (0, 'x.wav', now(), now()) returning id_recording");
        try
        {
            // The result names the recording as R plus its row id, e.g. R42 for row 42; the
            // gateway sends it as a request and gets an acknowledgement back.
            var ok = await line.Request<ResponseAcknowledge>(new ResponseAudioTranscode { TranscodingResults = { new AudioTranscode { Id = "R" + id, Success = true, Transcription = "hello there", Summary = "greeting", SentimentScore = 4 } } });
            Assert.True(ok.Success, ok.Message);
            // Concatenating four columns checks them in one query: text, summary, score 4 and
            // result 1 for the successful transcription.
            Assert.Equal("hello there|greeting|4|1", await Fixtures.Scalar<string>("select transcription || '|' || summary || '|' || sentiment_score || '|' || result from recordings where id_recording=$1", id));

            // An id with no number after the R is refused, and the message names it.
            var wrong = await line.Request<ResponseAcknowledge>(new ResponseAudioTranscode { TranscodingResults = { new AudioTranscode { Id = "Rx", Success = true, Transcription = "?" } } });
            Assert.False(wrong.Success);
            Assert.Contains("Rx", wrong.Message);
            // only a meeting gateway hands in transcriptions
            await using var a = await Client.LogIn();
            Assert.Equal(ErrorCodes.NoPermission, (await a.Request<ResponseAcknowledge>(new ResponseAudioTranscode { TranscodingResults = { new AudioTranscode { Id = "R" + id, Success = true } } })).ErrorType);
        }
        finally
        {
            await Fixtures.Sql("delete from recordings where id_recording=$1", id);
        }
    }

    [Fact]
    public async Task BridgeLineReadsConversationsByGidAndAUserMayNot()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        Assert.True((await a.Request<ResponseAcknowledge>(new RequestSendChatMessage { Message = "read by the bridge", Recipients = { new ChatRecipient { ExtNumber = b.Number } } })).Success);
        var idCnv = (await b.Message("read by the bridge")).IdConversation!.Value;
        // The bridge line asks by the conversation's global id from chat_conversation, not by its
        // local id.
        var gid = await Fixtures.Scalar<string>("select cnv_gid from chat_conversation where id=$1", idCnv);
        await using var line = await Line.Open(GatewayType.BridgeMaster, ("REMOTEPBX_PUBLISH", "1"));
        Assert.True(line.Channel.IsAuthenticated, line.Info?.ValidationMessage);

        // Assert.Single fails unless exactly one conversation comes back for the gid.
        var got = Assert.Single((await line.Request<ResponseGetConversations>(new RequestGetConversations { CnvGids = { gid } })).Conversations);
        Assert.Equal(idCnv, got.IdConversation);
        Assert.Equal(new[] { a.Number, b.Number }, got.Recipients.Select(r => r.Recipient.ExtNumber).Order());
        // only a line to another phone system lists conversations
        Assert.Equal(ErrorCodes.NoPermission, (await a.Request<ResponseAcknowledge>(new RequestGetConversations { CnvGids = { gid } })).ErrorType);
    }

    [Fact]
    public async Task BridgeLineLogsInToItsPublisherButGetsNoReceiverWithoutALicence()
    {
        // the other phone system, which a receiver would log in to
        using var remote = new HttpListener();
        // A listener on a random loopback port from 20000 to 39999, which REMOTEPBX_URI points the
        // line at.
        var port = Random.Shared.Next(20000, 40000);
        remote.Prefixes.Add($"http://127.0.0.1:{port}/");
        remote.Start();
        // GetContextAsync starts before the line opens, so any request the line causes would
        // complete this task.
        var asked = remote.GetContextAsync();
        await using var line = await Line.Open(GatewayType.BridgeMaster, ("REMOTEPBX_PUBLISH", "1"), ("REMOTEPBX_RECEIVE", "1"),
            ("REMOTEPBX_URI", $"http://127.0.0.1:{port}/MyPhone/MPWebService.asmx"));

        // the publisher takes the line's log-in, under the free licence
        Assert.True(line.Channel.IsAuthenticated, line.Info?.ValidationMessage);
        Assert.Equal(2, line.Info.LicenseType);
        // A new channel with the spoiled password replaces the working one and must be refused.
        await line.LogIn(line.Dn.AuthPassword + "x");
        Assert.False(line.Channel.IsAuthenticated);

        // no receiver: nothing logs in to the other side
        Assert.NotSame(asked, await Task.WhenAny(asked, Task.Delay(3000)));
    }
}
