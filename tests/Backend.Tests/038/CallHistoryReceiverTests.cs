using Backend.Tests.Part058;
using CallHistoryReceiver;
using Xunit;

namespace Backend.Tests.Part038;

/// <summary>
/// The call-history receiver as 025 starts it: packets sent over TCP to CHR_LISTEN_IP:CHR_LISTEN_PORT
/// on 127.0.0.1, calls saved through the sp_chr__save_* procedures, the users' history rows and the
/// call-ended event.
/// </summary>
public class CallHistoryReceiverTests
{
    private const ulong SegmentUpdate = 202;   // CHEventState.State.KeepAliveRes
    private const ulong Disconnected = 6;      // CHEventState.State.Disconnected
    private const ulong Line = 1, User = 0;    // EndpointType codes the core sends

    /// <summary>A saved external line (on a gateway) the calls come in on.</summary>
    internal static string NewLine()
    {
        var ps = SOLLAVEX.Configuration.PhoneSystem.Root;
        var gateway = ps.CreateGateway();
        gateway.Save();
        var line = ps.GetTenant().CreateExternalLine(gateway, "8" + Random.Shared.Next(1000000, 9999999));
        line.Save();
        return line.Number;
    }

    internal static string NewCaller() => "555" + Random.Shared.Next(1000000, 9999999);

    /// <summary>The call's end, the last event of its packet.</summary>
    internal static Packet End(Packet p, string chid, DateTime ended) =>
        p.Int("cs", Disconnected).Time("ts", ended).Text("chid", chid).Text("ep.party.id", chid + "-src");

    /// <summary>One finished segment of a call from an external number to an extension.</summary>
    internal static Packet Segment(Packet p, string chid, ulong segment, string line, string caller, string extension,
        DateTime started, DateTime? answered, DateTime ended, ulong reason)
    {
        p.Int("cs", SegmentUpdate).Time("ts", ended).Text("chid", chid)
            .Text("ep.party.id", chid + "-src").Text("ep.dn", line).Int("ep.dn.type", Line)
            .Text("ep.dn.name", "Caller " + caller).Text("ep.name", caller).Text("caller_id", caller)
            .Int("segmid.int", segment).Time("started.int", started);
        if (answered.HasValue)
            p.Time("answered.int", answered.Value);
        return p.Time("terminated.int", ended).Int("terminated.reason.int", reason)
            .Text("dest.ep.party.id", chid + "-dst").Text("dest.ep.dn", extension).Int("dest.ep.dn.type", User)
            .Text("dest.ep.name", extension);
    }

    [Fact]
    public async Task MissedCallFromPacketStreamIsSavedAndEnded()
    {
        var extension = ExtensionUtilsHost.NewExtension().Number;
        var line = NewLine();
        var caller = NewCaller();
        var chid = "00000" + Guid.NewGuid().ToString("N")[..12] + "_" + Random.Shared.Next(1000, 9999);
        var start = DateTime.UtcNow.AddMinutes(-1);
        try
        {
            using var host = new ReceiverHost();
            await host.Send(End(Segment(new Packet(), chid, 1, line, caller, extension, start, null, start.AddSeconds(20), (ulong)FailCode.NoAnswerTimeout), chid, start.AddSeconds(20)).ToBytes());

            var rows = await ReceiverHost.WaitFor(() => ReceiverHost.Rows(
                "SELECT m.*, c.is_answered FROM myphone_callhistory_v14 m JOIN cl_calls c ON c.id = m.call_id WHERE m.dnowner = $1 AND m.party_callerid = $2",
                extension, caller), r => r.Count > 0);

            var row = Assert.Single(rows);
            Assert.Equal((int)CallType.Missed, row["calltype"]);
            Assert.Equal(false, row["is_answered"]);
            Assert.Null(row["established_time"]);
            var ended = Assert.Single(host.Ended, e => e.DnOwner == extension);
            Assert.Equal(CallType.Missed, ended.CallType);
            Assert.Equal(caller, ended.PartyCallerId);
            Assert.Equal(_BRIVOLIA.CallHistory.DNType.ExternalLine, ended.PartyDNType);
            // the destination's party row
            var parties = await ReceiverHost.Rows(
                "SELECT i.dn, i.dn_type FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id WHERE p.call_id = $1", row["call_id"]);
            Assert.Contains(parties, p => (string)p["dn"] == extension);
        }
        finally
        {
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }
}
