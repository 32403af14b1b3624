/*
 * Drives the WebRTC endpoint factory on loopback: Start initializes it with a fresh log file, and
 * Line creates and registers a line whose events go to a Recorder. The tests compare the recorded
 * event strings and log lines after calls between two lines. The Recorder answers an incoming call
 * by handing its Answer text back through provideSDP inside the answer request, so a call made
 * with MakeCall is established by the time MakeCall returns. Each test deinitializes the factory
 * at its end.
 */
using TalleTra;
using Xunit;

namespace Backend.Tests.Part027;

/// <summary>Records the events of a line and of its calls; answers an incoming call's offer at once.</summary>
internal sealed class Recorder : IWebRTCLineHandler, IWebRTCEndpointHandler
{
    /// <summary>
    /// Add locks the list, so events added by several callers cannot interleave a write.
    /// </summary>
    public readonly List<string> Events = new();
    /// <summary>
    /// Holds the last incoming call; a preset answer is provided on it.
    /// </summary>
    public WebRTCEndPoint Incoming;
    /// <summary>
    /// When set, an answer request is answered at once with this SDP; when it is null, nothing is
    /// provided.
    /// </summary>
    public string Answer;
    private void Add(string e) { lock (Events) Events.Add(e); }

    public void Registered(string registeredContact) => Add("registered " + registeredContact);
    public void Unregistered(int code) => Add("unregistered " + code);
    public void Destroyed() => Add("destroyed");
    public void IncomingCall(WebRTCEndPoint call, string destination, string number, string displayName)
    {
        Add($"incoming {destination} {number} {displayName} {call.DialogSetID}");
        Incoming = call;
        // The recorder becomes the call's listener as well, so the callee's call events land in
        // the same list.
        call.Listener = this;
    }
    /// <summary>
    /// Reports every destination as local, with the loopback address, at once.
    /// </summary>
    public void InitLocalityForDestination(Action<bool, string> action, string destination) => action(true, "127.0.0.1");

    public string getOffer() => "";
    public string getAnswer(string offer) => "";
    public bool setAnswer(string answer) { Add("answer " + answer); return true; }
    public bool hold() { Add("hold"); return true; }
    public bool held() { Add("held"); return true; }
    public bool established() { Add("established"); return true; }
    public bool ended() { Add("ended"); return true; }
    public bool RequestFailed() { Add("failed"); return true; }
    public void PartyUpdated(string displayName, string callerId) => Add($"party {displayName} {callerId}");
    public void message_arrived(string text) => Add("arrived " + text);
    public void message_failed(string text, int code) => Add($"message failed {code} {text}");
    public void message_delivered(string text) => Add("delivered " + text);
    public void SipChatAllowed(bool allowed) => Add("chat " + allowed);
    public bool RequestAsyncOffer(int transactionID) { Add("offer?"); return true; }
    public bool RequestAsyncAnswer(int transactionID, string sdp)
    {
        Add("answer? " + sdp);
        // Answering from inside the request delivers the caller's setAnswer before MakeCall
        // returns.
        if (Answer != null) Incoming.provideSDP(transactionID, false, Answer);
        return true;
    }
    public void SIPDialogSetUpdated(string id) => Add("dialog " + id);
}

public class WebRTCHandlerTests
{
    private static string Start(bool allowSms = true)
    {
        var log = Path.Combine(TestEnvironment.AppData, $"webrtc-{Guid.NewGuid():N}.log");
        // The log line checked in the first test echoes these values: SIP on 5063, RTP ports 10000
        // to 10100, WebRTC ports 20000 to 20100, video 2000, and SMS following allowSms.
        Assert.True(EndPointFactory.InitializeEx("127.0.0.1", "127.0.0.1", "127.0.0.1", 5063, 10000, 10100, 20000, 20100,
            2000, log, false, 1, allowSms, true, false));
        return log;
    }

    private static WebRTCLine Line(string user, Recorder r)
    {
        var line = EndPointFactory.CreateWebRTCLine(new WebRTCLineCfg("secret", user, user, "127.0.0.1:5060", "127.0.0.1:5060"), r);
        // The line registers at once, so its first recorded event is the registration.
        line.Register();
        return line;
    }

    [Fact]
    public void HandlerStartsAndLineRegistersUnregistersAndIsDestroyed()
    {
        var log = Start();
        var r = new Recorder();
        var user = "u" + Guid.NewGuid().ToString("N")[..8];
        var line = Line(user, r);
        Assert.Same(r, line.Handler);
        line.Unregister();
        line.Destroy();
        Assert.True(EndPointFactory.Deinitialize());

        // The contact carries the SIP port that was given to Start.
        Assert.Equal(new[] { $"registered sip:{user}@127.0.0.1:5063", "unregistered 200", "destroyed" }, r.Events);
        Assert.Contains("Initialize external=127.0.0.1 webrtc=127.0.0.1 sip=127.0.0.1:5063 rtp=10000-10100 webrtc_ports=20000-20100 video=2000 odd=0 sms=1 party=1 icelite=0",
            File.ReadAllLines(log));
    }

    [Fact]
    public void CallToAnotherLineArrivesThereAndSdpIsExchanged()
    {
        var log = Start();
        var (a, b) = (new Recorder(), new Recorder { Answer = "v=0 answer" });
        var callee = "u" + Guid.NewGuid().ToString("N")[..8];
        var lineA = Line("caller" + callee, a);
        var lineB = Line(callee, b);

        var call = lineA.MakeCall(a, "v=0 offer", callee, "Zoë Ünal", "201", "client1", true, "127.0.0.1");
        try
        {
            Assert.NotNull(call);
            Assert.True(call.isInitialized);
            // Events[0] is the registration; the dialog set id is cut from the next event, so
            // "dialog abc" gives "abc".
            var id = a.Events[1]["dialog ".Length..];
            Assert.Equal(new[] { $"dialog {id}", "answer v=0 answer", "established" }, a.Events.Skip(1));
            // The callee sees the display name unchanged, non-ASCII letters included, and the same
            // dialog set id as the caller.
            Assert.Equal(new[] { $"incoming {callee} 201 Zoë Ünal {id}", "answer? v=0 offer", "established" }, b.Events.Skip(1));
            Assert.Equal(id, b.Incoming.DialogSetID);
            var lines = File.ReadAllLines(log);
            Assert.Contains($"MakeCall from=caller{callee} to={callee} display=Zoë Ünal callerid=201 client=client1 local=1 ip=127.0.0.1 pickup= pickup_to= pickup_to_display=", lines);
            Assert.Contains($"setClientLocality {id} local=1 ip=127.0.0.1", lines);
        }
        finally
        {
            call?.terminate();
            EndPointFactory.Deinitialize();
            // Keeps the callee line reachable until this point, so the garbage collector cannot
            // reclaim it while the call is running.
            GC.KeepAlive(lineB);
        }
    }

    [Fact]
    public void CallControlsReachTheOtherPartyAndEndBothCalls()
    {
        var log = Start();
        var (a, b) = (new Recorder(), new Recorder { Answer = "v=0 answer" });
        var callee = "u" + Guid.NewGuid().ToString("N")[..8];
        var lineA = Line("caller" + callee, a);
        var lineB = Line(callee, b);
        var call = lineA.MakeCall(a, "v=0 offer", callee, "A", "201", "c", false, "127.0.0.1");
        var id = b.Incoming.DialogSetID;
        // Clearing drops the set-up events, so only the effects of the controls are compared.
        a.Events.Clear(); b.Events.Clear();

        Assert.True(call.sendSMS("Grüße ✓"));
        Assert.True(call.sendDtmf('5'));
        Assert.True(call.hold());
        Assert.True(call.terminate());

        Assert.Equal(new[] { "delivered Grüße ✓", "hold", "ended" }, a.Events);
        Assert.Equal(new[] { "arrived Grüße ✓", "held", "ended" }, b.Events);
        // The digit is logged as its character code: '5' is 53.
        Assert.Contains($"sendDtmf {id} 53", File.ReadAllLines(log));
        // an ended call takes no more requests
        Assert.False(call.isInitialized);
        Assert.False(call.sendDtmf('1'));
        Assert.False(b.Incoming.provideSDP(1, true, "v=0"));
        call.Dispose();
        b.Incoming.Dispose();
        EndPointFactory.Deinitialize();
        GC.KeepAlive(lineB);
    }

    [Fact]
    public void CallsFailWhileTheHandlerIsStoppedOrTheyHaveNoPeer()
    {
        var log = Start(allowSms: false);
        var a = new Recorder();
        var line = Line("u" + Guid.NewGuid().ToString("N")[..8], a);
        // A call to a number that no line has, made with the pickup arguments.
        var call = line.MakeCall(a, "v=0", "nobody", "A", "201", "c", false, "127.0.0.1", "*4", "300", "Zoë");
        Assert.NotNull(call);
        Assert.False(call.sendSMS("hi")); // SMS not allowed
        // Re-initializing with SMS allowed while the call still exists lets the message go out;
        // with no peer it comes back as a 404 failure.
        Start();
        Assert.True(call.sendSMS("hi"));
        Assert.Contains("message failed 404 hi", a.Events);
        // The pickup arguments went into the first log file, which is the one still held in log.
        Assert.Contains("pickup=*4 pickup_to=300 pickup_to_display=Zoë", File.ReadAllText(log));
        call.terminate();
        call.Dispose();

        EndPointFactory.Deinitialize();
        // After Deinitialize, both overloads return null instead of a call.
        Assert.Null(line.MakeCall(a, "v=0", "nobody", "A", "201", "c", false, "127.0.0.1"));
        Assert.Null(line.MakeCall(a, "v=0", "nobody", "A", "201", "c", false, "127.0.0.1", "*4", "300", "Zoë"));
    }
}
