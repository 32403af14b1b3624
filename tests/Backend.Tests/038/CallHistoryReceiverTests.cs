/*
 * Drives the call-history receiver end to end. Each test makes its own extension, line and caller
 * with random numbers, starts a ReceiverHost, and sends binary packets built from chained Packet
 * fields. It then polls the database until the saved rows appear. Segment, End and InboundCall
 * assemble the events that a call produces, so most tests differ only in the times, reason codes
 * and optional fields they pass. A finally block passes the call ID and numbers to
 * ReceiverHost.CleanUp so that one test's rows cannot match another test's queries. Some tests
 * also change phone-system parameters while the receiver runs, such as its listening port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Backend.Tests.Part058;
using Microsoft.Extensions.DependencyInjection;
using CallHistoryReceiver;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part038;

/// <summary>
/// The call-history receiver as 025 starts it: packets sent over TCP to CHR_LISTEN_IP:CHR_LISTEN_PORT
/// on 127.0.0.1, calls saved through the sp_chr__save_* procedures, the users' history rows, the
/// call-ended event, call class and billing, CDR lines, the quality-report link and bad packets.
/// </summary>
public class CallHistoryReceiverTests
{
    private const ulong SegmentStart = 201;    // CHEventState.State.KeepAliveReq
    private const ulong SegmentUpdate = 202;   // CHEventState.State.KeepAliveRes
    private const ulong Disconnected = 6;      // CHEventState.State.Disconnected
    private const ulong IncomingCall = 50;     // CHEventState.State.IncomingCall
    private const ulong TargetAdded = 51;      // CHEventState.State.TargetAdded
    private const ulong TargetFailed = 53;     // CHEventState.State.TargetFailed
    private const ulong Recording = 59;        // CHEventState.State.Recording
    // EndpointType codes the core sends
    private const ulong Line = 1, User = 0;   // User: the extension's kind (038's Office too)
    /// <summary>
    /// Passing this to Segment leaves ep.dn.type out entirely, so a segment can be sent whose
    /// source has no type.
    /// </summary>
    private const ulong NoType = ulong.MaxValue;   // the segment carries no source type

    private static IPhoneSystem Ps => PhoneSystem.Root;

    /// <summary>A saved external line (on a gateway) the calls come in on.</summary>
    internal static string NewLine()
    {
        // A new gateway for each line keeps lines apart; the number is 8 followed by seven random
        // digits, such as 81234567.
        var gateway = Ps.CreateGateway();
        gateway.Save();
        var line = Ps.GetTenant().CreateExternalLine(gateway, "8" + Random.Shared.Next(1000000, 9999999));
        line.Save();
        return line.Number;
    }

    /// <summary>A saved extension with its user's name.</summary>
    internal static string NewExtension()
    {
        var extension = ExtensionUtilsHost.NewExtension();
        extension.FirstName = "Ann";
        extension.LastName = "Lee";
        extension.Save();
        return extension.Number;
    }

    /// <summary>
    /// Always ten digits starting with 555, which is what the Mobile call-class rule in
    /// ExternalCallerGetsTheCallClassOfItsNumber matches by prefix and length.
    /// </summary>
    internal static string NewCaller() => "555" + Random.Shared.Next(1000000, 9999999);

    /// <summary>
    /// Five zeros, twelve hex characters, an underscore and four digits. The part after the
    /// underscore is what BadPacketIsDroppedAndTheStreamGoesOn compares with a call-ended event's
    /// CallId.
    /// </summary>
    internal static string NewChid() => "00000" + Guid.NewGuid().ToString("N")[..12] + "_" + Random.Shared.Next(1000, 9999);

    /// <summary>The call's end, the last event of its packet.</summary>
    internal static Packet End(Packet p, string chid, DateTime ended) =>
        p.Int("cs", Disconnected).Time("ts", ended).Text("chid", chid).Text("ep.party.id", chid + "-src");

    /// <summary>One finished segment of a call from a party (DN and type) to another.</summary>
    internal static Packet Segment(Packet p, string chid, ulong segment, string sourceDn, ulong sourceType, string caller,
        string destDn, ulong destType, DateTime started, DateTime? answered, DateTime ended, ulong reason, string dialed = null,
        string callerName = null)
    {
        // The source party's ID is the chid plus -src and the destination's is the chid plus -dst,
        // so other events, even in later packets, can refer to the same parties.
        p.Int("cs", SegmentUpdate).Time("ts", ended).Text("chid", chid)
            .Text("ep.party.id", chid + "-src").Text("ep.dn", sourceDn);
        if (sourceType != NoType)
            p.Int("ep.dn.type", sourceType);
        // The ?? operator only replaces null, so passing an empty callerName sends an empty
        // ep.dn.name, which the address-only caller test relies on.
        p.Text("ep.dn.name", callerName ?? "Caller " + caller).Text("ep.name", caller).Text("caller_id", caller)
            .Int("segmid.int", segment).Time("started.int", started);
        // Without an answered time the segment is never answered; InboundCall uses this for missed
        // calls.
        if (answered.HasValue)
            p.Time("answered.int", answered.Value);
        // The source party is always the one recorded as ending the segment.
        p.Time("terminated.int", ended).Int("terminated.reason.int", reason).Text("terminated.party.id", chid + "-src")
            .Text("dest.ep.party.id", chid + "-dst").Text("dest.ep.dn", destDn).Int("dest.ep.dn.type", destType)
            .Text("dest.ep.name", destDn);
        if (dialed != null)
            p.Text("dest.ep.dialing", dialed);
        return p;
    }

    /// <summary>A whole call from an external number on a line to an extension, in one packet.</summary>
    internal static byte[] InboundCall(string chid, string line, string caller, string extension, DateTime start, bool answered)
    {
        // An answered call lasts 65 s and is answered at 5 s, giving 60 s of talk; a missed call
        // rings for 20 s and ends on a no-answer timeout.
        var end = start.AddSeconds(answered ? 65 : 20);
        var p = Segment(new Packet(), chid, 1, line, Line, caller, extension, User, start,
            answered ? start.AddSeconds(5) : null, end, (ulong)(answered ? FailCode.UserTerminated : FailCode.NoAnswerTimeout));
        // The Disconnected event is appended last to the same packet, so one send delivers the
        // whole call.
        return End(p, chid, end).ToBytes();
    }

    /// <summary>
    /// Polls until the history view joined with cl_calls holds at least one row for this owner and
    /// caller; callers then assert that there is exactly one.
    /// </summary>
    private static Task<List<Dictionary<string, object>>> History(string owner, string party) =>
        ReceiverHost.WaitFor(() => ReceiverHost.Rows(
            "SELECT m.*, c.is_answered, c.talking_dur FROM myphone_callhistory_v14 m JOIN cl_calls c ON c.id = m.call_id WHERE m.dnowner = $1 AND m.party_callerid = $2",
            owner, party), r => r.Count > 0);

    [Fact]
    public async Task MissedCallFromPacketStreamIsSavedAndEnded()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        // Reset to 0 so that the assertion below can see the count reach 1 after this single call.
        Ps.SetParameter("ERPSTATS_CALLS_PER_DAY", "0");
        try
        {
            using var host = new ReceiverHost();
            await host.Send(InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));

            var row = Assert.Single(await History(extension, caller));
            Assert.Equal("1", Ps.GetParameterValue("ERPSTATS_CALLS_PER_DAY"));   // a day with calls, for the usage statistics
            Assert.Equal((int)CallType.Missed, row["calltype"]);
            Assert.Equal(false, row["is_answered"]);
            Assert.Null(row["established_time"]);
            // Only the call-ended event for this test's extension is taken from the events the
            // host collected.
            var ended = Assert.Single(host.Ended, e => e.DnOwner == extension);
            Assert.Equal(CallType.Missed, ended.CallType);
            Assert.Equal(caller, ended.PartyCallerId);
            Assert.Equal(_BRIVOLIA.CallHistory.DNType.ExternalLine, ended.PartyDNType);
            // both parties and the ringing segment between them, failed on no answer
            var parties = await ReceiverHost.Rows(
                "SELECT i.dn, p.id FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id WHERE p.call_id = $1", row["call_id"]);
            Assert.Contains(parties, p => (string)p["dn"] == extension);
            Assert.Contains(parties, p => (string)p["dn"] == line);
            var segment = Assert.Single(await ReceiverHost.Rows("SELECT type, action_id FROM cl_segments WHERE call_id = $1", row["call_id"]));
            Assert.Equal(1, segment["type"]);
            Assert.Equal(413, segment["action_id"]);   // CallSegment.Action.NoAnswerTimeout
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task AnsweredCallHasTalkTimeAndTalkingSegment()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        var start = DateTime.UtcNow.AddMinutes(-2);
        try
        {
            using var host = new ReceiverHost();
            await host.Send(InboundCall(chid, line, caller, extension, start, answered: true));

            var row = Assert.Single(await History(extension, caller));
            Assert.Equal((int)CallType.Incoming, row["calltype"]);
            Assert.Equal(true, row["is_answered"]);
            // The 65 s end minus the 5 s answer gives the 60 s of talk.
            Assert.Equal(TimeSpan.FromSeconds(60), row["talking_dur"]);
            Assert.NotNull(row["established_time"]);
            Assert.Equal(CallType.Incoming, Assert.Single(host.Ended, e => e.DnOwner == extension).CallType);
            var segments = await ReceiverHost.Rows("SELECT type FROM cl_segments WHERE call_id = $1 ORDER BY seq_order", row["call_id"]);
            // In seq_order, the ringing segment (type 1) comes before the talking one (type 2).
            Assert.Equal(new object[] { 1, 2 }, segments.Select(s => s["type"]));
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task CallFlowOfEventsIsSavedWithItsTimesAndRinging()
    {
        var extension = NewExtension();
        var caller = NewCaller();
        var chid = NewChid();
        var start = DateTime.UtcNow.AddMinutes(-2);
        // Read first so that the finally block can put the previous value back; the host runs with
        // it, or with the temp directory when it is unset.
        var recordings = Ps.GetParameterValue("CALLRECORDSROOT");   // a pass makes its recordings store
        try
        {
            using var host = new ReceiverHost(ps => ps.SetParameter("CALLRECORDSROOT", recordings ?? Path.GetTempPath()));
            // the caller rings the extension for 21 s without an answer; the call ends a second later
            var p = new Packet().Int("cs", IncomingCall).Time("ts", start).Text("chid", chid)
                .Text("ep.party.id", chid + "-src").Text("ep.dn", caller).Int("ep.dn.type", Line);
            p.Int("cs", TargetAdded).Time("ts", start.AddSeconds(1)).Text("chid", chid).Text("ep.party.id", chid + "-dst")
                .Text("ep.dn", extension).Int("ep.dn.type", User).Text("orig.party.id", chid + "-src");
            p.Int("cs", TargetFailed).Time("ts", start.AddSeconds(21)).Text("chid", chid).Text("ep.party.id", chid + "-dst")
                .Int("ep.failed", (ulong)FailCode.NoAnswerTimeout);
            End(p, chid, start.AddSeconds(22));
            // No TCP here: the host's IPacketParser turns the bytes into events, which go straight
            // to the call-flow parser and are then processed.
            var parser = host.Services.GetRequiredService<ICallFlowParser>();
            parser.AddEvents(host.Services.GetRequiredService<IPacketParser>().CreateFromPacket(p.ToBytes(), new(), new()).Events);
            await parser.ProcessFlows(true);

            var row = Assert.Single(await ReceiverHost.Rows(
                "SELECT c.* FROM cl_calls c JOIN cl_participants p ON p.call_id = c.id JOIN cl_party_info i ON i.id = p.info_id WHERE i.dn = $1", extension));
            Assert.Equal(TimeSpan.FromSeconds(22), (DateTime)row["end_time"] - (DateTime)row["start_time"]);
            Assert.Equal(false, row["is_answered"]);
            Assert.Equal(TimeSpan.FromSeconds(21), row["ringing_dur"]);
            Assert.Null(row["talking_dur"]);
        }
        finally
        {
            Ps.SetParameter("CALLRECORDSROOT", recordings ?? "");
            await ReceiverHost.CleanUp(chid, extension, caller);
        }
    }

    [Fact]
    public async Task OutboundCallIsBilledByLongestPrefix()
    {
        var extension = NewExtension();
        var chid = NewChid();
        // Both rate prefixes, 00 and 0044, match this number, so billing must pick the longer one.
        var number = "0044" + Random.Shared.Next(1000000, 9999999);
        var start = DateTime.UtcNow.AddMinutes(-3);
        Ps.SetParameter("BILLINGCODE", "**");
        using (var tenant = Ps.GetTenant())
        {
            tenant.SetProperty("BILL_038A", "<rate n=\"Europe\" p=\"00\" r=\"0.1\"/>");
            tenant.SetProperty("BILL_038B", "<rate n=\"UK\" p=\"0044\" r=\"0.5\"/>");
            tenant.Save();
        }
        try
        {
            using var host = new ReceiverHost();
            // answered after 10 s, 120 s of talk
            var p = Segment(new Packet(), chid, 1, extension, User, extension, number, User,
                start, start.AddSeconds(10), start.AddSeconds(130), (ulong)FailCode.UserTerminated, dialed: number);
            await host.Send(End(p, chid, start.AddSeconds(130)).ToBytes());

            // In this outbound call the dialed number's participant is the inbound one, found
            // through its caller_number.
            var billed = await ReceiverHost.WaitFor(() => ReceiverHost.Rows(
                "SELECT p.billing_code, p.billing_ratename, p.billing_rate, p.billing_cost, p.billing_duration FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id WHERE i.caller_number = $1 AND p.is_inbound",
                number), r => r.Count > 0);
            var row = Assert.Single(billed);
            // Longest prefix wins, giving UK at 0.5. The 120 s from answer at 10 s to end at 130 s
            // is 2 minutes, and 0.5 times 2 gives the cost of 1.0.
            Assert.Equal("0044", row["billing_code"]);
            Assert.Equal("UK", row["billing_ratename"]);
            Assert.Equal(0.5m, row["billing_rate"]);
            Assert.Equal(1.0m, row["billing_cost"]);
            Assert.Equal(TimeSpan.FromSeconds(120), row["billing_duration"]);
        }
        finally
        {
            // the rates stay: they are the test's own prefixes
            await ReceiverHost.CleanUp(chid, extension, number);
        }
    }

    [Fact]
    public async Task ExternalCallerGetsTheCallClassOfItsNumber()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        // A Mobile class for ten-digit numbers starting with 555 or 556, which every NewCaller
        // number meets.
        using (var mobile = Ps.CreateStatistics("S_REPORTERCONFIG", "Mobile"))
        {
            mobile["rule_type"] = ((int)CallClassesInfo.CallClass.Mobile).ToString();
            mobile["prefix"] = "555, 556";
            mobile["length"] = "10";
            mobile.update();
        }
        try
        {
            using var host = new ReceiverHost();
            await host.Send(InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));

            var party = Assert.Single(await ReceiverHost.WaitFor(() => ReceiverHost.Rows(
                "SELECT dn_class FROM cl_party_info WHERE dn = $1 AND caller_number = $2", line, caller), r => r.Count > 0));
            // stored one above the class, 0 being unknown
            Assert.Equal((int)CallClassesInfo.CallClass.Mobile + 1, party["dn_class"]);
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
            // removed, not left empty: the call types are read back by position (058's CallTypesInfo)
            using var mobile = Ps.CreateStatistics("S_REPORTERCONFIG", "Mobile");
            mobile.Delete();
        }
    }

    [Fact]
    public async Task QualityReportIsLinkedToTheSavedCall()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        var dumped = NewChid();
        // Both quality reports exist before the calls arrive, with no call attached yet.
        await ReceiverHost.Rows("INSERT INTO cl_quality (call_history_id) VALUES ($1), ($2) RETURNING call_history_id", chid, dumped);
        try
        {
            using var host = new ReceiverHost();
            // the quality monitor's signals come before the calls end: one report to keep, one to drop
            Ps.SetParameter("CHR_HISTORY_ID_SAVE", chid);
            Ps.SetParameter("CHR_HISTORY_ID_DUMP", dumped);
            await host.Send(InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: true),
                InboundCall(dumped, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: true));

            var rows = await ReceiverHost.WaitFor(() => ReceiverHost.Rows(
                "SELECT m.call_id FROM myphone_callhistory_v14 m WHERE m.dnowner = $1 AND m.has_quality_report", extension), r => r.Count > 0);
            var callId = Assert.Single(rows)["call_id"];
            var reports = await ReceiverHost.Rows("SELECT call_history_id, call_id FROM cl_quality WHERE call_history_id IN ($1, $2)", chid, dumped);
            // Only the kept report gets the saved call's ID; the dropped one keeps a null call_id.
            Assert.Equal(callId, reports.Single(r => (string)r["call_history_id"] == chid)["call_id"]);
            Assert.Null(reports.Single(r => (string)r["call_history_id"] == dumped)["call_id"]);
        }
        finally
        {
            await ReceiverHost.Rows("DELETE FROM cl_quality WHERE call_history_id IN ($1, $2) RETURNING 1", chid, dumped);
            await ReceiverHost.CleanUp(chid, extension, line);
            await ReceiverHost.CleanUp(dumped, extension, line);
        }
    }

    [Fact]
    public async Task BadPacketIsDroppedAndTheStreamGoesOn()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var bad = NewChid();
        var good = NewChid();
        try
        {
            using var host = new ReceiverHost();
            // a string whose length runs past the packet's end
            var broken = new Packet().Int("cs", SegmentUpdate).Text("chid", bad).Str("ep.dn").Raw(100, (byte)'1', (byte)'2').ToBytes();
            // The good call goes on the same send right after the broken packet, which shows the
            // stream carries on past it.
            await host.Send(broken, InboundCall(good, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));

            Assert.Single(await History(extension, caller));
            // No call-ended event carries the broken call's ID suffix.
            Assert.DoesNotContain(host.Ended, e => e.CallId == bad.Split('_')[1]);

            // a length beyond 1 MB: the receiver drops the connection
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, host.Port);
            // A length header of 2 MB is sent. A read that returns 0 means the receiver closed the
            // socket, and the 10 s wait bounds the test if it does not.
            await client.GetStream().WriteAsync(BitConverter.GetBytes(2 * 1024 * 1024));
            var read = await client.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(0, read);
        }
        finally
        {
            await ReceiverHost.CleanUp(good, extension, line);
        }
    }

    [Fact]
    public async Task ReceiverListensAgainWhenItsPortChanges()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        try
        {
            using var host = new ReceiverHost();
            await ReceiverHost.Send(host.Port);   // listening on the first port
            // Changing CHR_LISTEN_PORT while the host runs moves the listener: the call reaches
            // the new port and the old port refuses connections.
            var port = ReceiverHost.FreePort();
            Ps.SetParameter("CHR_LISTEN_PORT", port.ToString());
            await ReceiverHost.Send(port, InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));

            Assert.Single(await History(extension, caller));
            using var old = new TcpClient();
            await Assert.ThrowsAsync<SocketException>(() => old.ConnectAsync(IPAddress.Loopback, host.Port));
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task ReceiverStopsWhenItsPortIsDeletedAndListensWhenItIsSetAgain()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        try
        {
            using var host = new ReceiverHost();
            await ReceiverHost.Send(host.Port);
            // Deleting the parameter closes the listener, and setting the same port again reopens
            // it without restarting the host.
            Ps.DeleteParameter("CHR_LISTEN_PORT");
            using (var refused = new TcpClient())
                await Assert.ThrowsAsync<SocketException>(() => refused.ConnectAsync(IPAddress.Loopback, host.Port));
            Ps.SetParameter("CHR_LISTEN_PORT", host.Port.ToString());
            await ReceiverHost.Send(host.Port, InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));

            Assert.Single(await History(extension, caller));
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task SegmentStartedInOnePacketAndEndedInTheNextIsSaved()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        try
        {
            using var host = new ReceiverHost();
            var start = DateTime.UtcNow.AddMinutes(-1);
            var end = start.AddSeconds(20);
            // the segment's start carries the caller; its end, in the next packet, does not
            var started = new Packet().Int("cs", SegmentStart).Time("ts", start).Text("chid", chid)
                .Text("ep.party.id", chid + "-src").Text("ep.dn", line).Int("ep.dn.type", Line)
                .Text("ep.dn.name", "Caller " + caller).Text("ep.name", caller).Text("caller_id", caller)
                .Int("segmid.int", 1).Time("started.int", start)
                .Text("dest.ep.party.id", chid + "-dst").Text("dest.ep.dn", extension).Int("dest.ep.dn.type", User)
                .Int("cs", TargetAdded).Time("ts", start).Text("chid", chid);
            var ended = new Packet().Int("cs", SegmentUpdate).Time("ts", end).Text("chid", chid).Int("segmid.int", 1)
                .Time("terminated.int", end).Int("terminated.reason.int", (ulong)FailCode.NoAnswerTimeout)
                .Text("dest.ep.party.id", chid + "-dst").Text("dest.ep.dn", extension).Int("dest.ep.dn.type", User);
            await host.Send(started.ToBytes(), End(ended, chid, end).ToBytes());

            Assert.Single(await History(extension, caller));
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task EmptyPacketLeavesTheConnectionOpen()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        try
        {
            using var host = new ReceiverHost();
            // a header announcing no body, then a call on the same connection
            await host.Send(new byte[4], InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));

            Assert.Single(await History(extension, caller));
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task RecordingOfTheCallIsSavedWithItsParties()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        // The file name holds the extension, caller and chid, and it is the key by which the
        // recordings row and the statistics record are found.
        var file = $"{extension}/[Caller]_{caller}-{extension}_{chid}.wav";
        var start = DateTime.UtcNow.AddMinutes(-2);
        try
        {
            using var host = new ReceiverHost();
            // recording started when the call was answered and stopped at its end
            var p = new Packet()
                .Int("cs", Recording).Time("ts", start.AddSeconds(5)).Text("chid", chid).Text("ep.party.id", chid + "-dst")
                .Int("rec.segment.int", 1).Int("rec.ison.int", 1)
                .Int("cs", Recording).Time("ts", start.AddSeconds(65)).Text("chid", chid).Text("ep.party.id", chid + "-dst")
                .Int("rec.segment.int", 1).Int("rec.ison.int", 0).Text("rec.filename", file);
            p = Segment(p, chid, 1, line, Line, caller, extension, User, start, start.AddSeconds(5), start.AddSeconds(65), (ulong)FailCode.UserTerminated);
            await host.Send(End(p, chid, start.AddSeconds(65)).ToBytes());

            var recording = Assert.Single(await ReceiverHost.WaitFor(() => ReceiverHost.Rows(
                "SELECT r.id_recording, r.start_time, r.end_time FROM recordings r WHERE r.recording_url = $1", file), r => r.Count > 0));
            Assert.Equal(TimeSpan.FromSeconds(60), (DateTime)recording["end_time"] - (DateTime)recording["start_time"]);
            var parties = await ReceiverHost.Rows(
                "SELECT dn, is_from FROM recording_participant WHERE fkid_recordings = $1 ORDER BY is_from", recording["id_recording"]);
            // Sorted by is_from, the extension comes first as the receiving party and the line
            // second as the calling one.
            Assert.Equal([(extension, false), (line, true)], parties.Select(x => ((string)x["dn"], (bool)x["is_from"])));
            // the statistics record the recording waits in (003 archives it when it is ready)
            using var data = Ps.CreateStatistics("S_RECORDINGDATA", file);
            Assert.Equal("created", data["state"]);
            Assert.Equal(chid, data["CallHistoryId"]);
            Assert.Equal(recording["id_recording"].ToString(), data["recording_id"]);
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task CallThatFailsToSaveLeavesNoRowsAndTheNextIsSaved()
    {
        var extension = NewExtension();
        var line = NewLine();
        var broken = NewCaller();
        var caller = NewCaller();
        var failing = NewChid();
        var chid = NewChid();
        var start = DateTime.UtcNow.AddMinutes(-3);
        try
        {
            using var host = new ReceiverHost();
            // the first call's segment lacks its source type: its parties are saved, then its history
            // row cannot be made and the call's transaction is dropped
            var p = Segment(new Packet(), failing, 1, line, NoType, broken, extension, User, start, null, start.AddSeconds(20), (ulong)FailCode.NoAnswerTimeout);
            await host.Send(End(p, failing, start.AddSeconds(20)).ToBytes(),
                InboundCall(chid, line, caller, extension, start.AddMinutes(1), answered: false));

            Assert.Single(await History(extension, caller));
            // No party_info row for the failed call's caller means that the parties saved before
            // the failure were undone together with it.
            Assert.Empty(await ReceiverHost.Rows("SELECT id FROM cl_party_info WHERE caller_number = $1", broken));
            Assert.DoesNotContain(host.Ended, e => e.PartyCallerId == broken);
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task CrmContactFoundForTheCallerIsKeptWithTheCall()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        var contact = "{\"name\":\"Contoso buyer\",\"id\":\"" + caller + "\"}";
        try
        {
            using var host = new ReceiverHost();
            // the CRM integration's lookup of the ringing call's caller (055's event)
            _BRIVOLIA.CallHistory.CrmContactForCall.Add(chid, caller, contact);
            await host.Send(InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));

            var row = Assert.Single(await History(extension, caller));
            // The contact JSON is stored verbatim both in the history row and in the line's party
            // info.
            Assert.Equal(contact, row["party_crm_contact"]);
            Assert.Contains(await ReceiverHost.Rows("SELECT crm_contact FROM cl_party_info WHERE dn = $1 AND caller_number = $2", line, caller),
                r => (string)r["crm_contact"] == contact);
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task ExternalCallerWithAnAddressAndNoNameIsShownByItsNumber()
    {
        var extension = NewExtension();
        var line = NewLine();
        // A caller ID with an address part, sent below with an empty display name.
        var caller = NewCaller() + "@127.0.0.1";
        var chid = NewChid();
        var start = DateTime.UtcNow.AddMinutes(-1);
        try
        {
            using var host = new ReceiverHost();
            // a caller without a display name, on a line that reports no DID
            var p = Segment(new Packet(), chid, 1, line, Line, caller, extension, User, start, null,
                start.AddSeconds(20), (ulong)FailCode.NoAnswerTimeout, callerName: "");
            await host.Send(End(p, chid, start.AddSeconds(20)).ToBytes());

            var row = Assert.Single(await History(extension, caller));
            // With no name, party_name falls back to the whole caller string, address included.
            Assert.Equal(caller, row["party_name"]);
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public void TextCutToItsLengthStaysAWholeLiteral()
    {
        // the older row path's text value (Npgsql.Access.DBValue), cut to six characters right at an apostrophe
        var from = typeof(CHReceiver).Assembly.GetType("Npgsql.Access.DBValue")!.GetMethod("From", new[] { typeof(string), typeof(int) })!;
        // Cutting to six characters gives Ann O'; the apostrophe is then doubled and the whole
        // text wrapped in quotes, so the literal cannot end inside an open quote.
        Assert.Equal("'Ann O'''", from.Invoke(null, new object[] { "Ann O'Brien", 6 })!.ToString());
    }
}
