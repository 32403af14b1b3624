/*
 * Tests the STUN query against LoopbackStun, a binding server on loopback whose background loop
 * records each request and replies according to its mode. A Query is bound to a SocketProcessor
 * that has BindResp registered and is set up with Init and one of its tests. Run then drives it by
 * calling Process until it finishes or fails. The last test builds binding packets directly and
 * checks how they parse back, including short and malformed input.
 */
using System.Net;
using System.Net.Sockets;
using TelvoRa.STUN;
using TelvoRa.Udp;
using Xunit;

namespace Backend.Tests.Part028;

/// <summary>A binding server on 127.0.0.1: answers from its main port, or from a second port when a change is asked.</summary>
internal sealed class LoopbackStun : IDisposable
{
    /// <summary>
    /// Both sockets take free loopback ports from the system.
    /// </summary>
    private readonly UdpClient main = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly UdpClient alt = new(new IPEndPoint(IPAddress.Loopback, 0));
    public readonly List<byte[]> Requests = new();
    public IPEndPoint EndPoint => (IPEndPoint)main.Client.LocalEndPoint;
    public IPEndPoint Alt => (IPEndPoint)alt.Client.LocalEndPoint;

    /// <param name="mode">"answer", "silent" or "stray" (answers with another transaction id)</param>
    public LoopbackStun(string mode) => _ = Task.Run(async () =>
    {
        while (true)
        {
            UdpReceiveResult r;
            // Disposing the sockets ends the loop through these exceptions.
            try { r = await main.ReceiveAsync(); } catch (ObjectDisposedException) { return; } catch (SocketException) { return; }
            lock (Requests) Requests.Add(r.Buffer);
            if (mode == "silent") continue;
            var resp = new BindResp();
            // The reply maps the sender's own address and port, names the main socket as its
            // source, and advertises a change address that uses the second socket's port.
            resp.mMsg.MappedAddress = new AddressAttr(0x0001, r.RemoteEndPoint.Address.ToString(), (ushort)r.RemoteEndPoint.Port);
            resp.mMsg.SourceAddress = new AddressAttr(0x0004, EndPoint.Address.ToString(), (ushort)EndPoint.Port);
            resp.mMsg.ChangedAddress = new AddressAttr(0x0005, "127.0.0.2", (ushort)Alt.Port);
            int size = 0;
            var data = resp.GetData(ref size);
            // Copying bytes 12 to 19 from the request makes those transaction-id bytes match the
            // request; in stray mode they stay the response's own.
            if (mode == "answer") Array.Copy(r.Buffer, 12, data, 12, 8);
            // Byte 27 holds the change flags of a request whose change attribute follows the
            // 20-byte header: 0x04 from ChangeReqAttr(true, false), 6 in the full-cone test. Any
            // nonzero value sends the reply from the second socket.
            var changeFlags = r.Buffer[27];
            await (changeFlags != 0 ? alt : main).SendAsync(data, size, r.RemoteEndPoint);
        }
    });

    /// <summary>
    /// Binds a free port and releases it, so the query can bind that port next; nothing reserves
    /// the port in between.
    /// </summary>
    public static int FreePort()
    {
        using var s = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.Client.LocalEndPoint).Port;
    }

    public void Dispose() { main.Dispose(); alt.Dispose(); }
}

public class StunQueryTests
{
    /// <summary>Polls as the firewall checker does, until the query finishes or fails.</summary>
    private static void Run(Query q)
    {
        q.Process();
        // At most 200 further polls, 20 ms apart, about 4 seconds in all.
        for (var i = 0; i < 200 && !q.IsFailed && !q.IsFinished; i++)
        {
            Thread.Sleep(20);
            q.Process();
        }
    }

    [Fact]
    public void MappingAndFullConeQueriesGetTheirReplies()
    {
        using var server = new LoopbackStun("answer");
        using var sp = new SocketProcessor();
        sp.RegisterPacket<BindResp>();
        var from = new IPEndPoint(IPAddress.Loopback, LoopbackStun.FreePort());
        var q = new Query(sp);
        var updates = 0;
        // OnUpdate is static, so updates from other queries are filtered out here, and the handler
        // is removed in finally.
        Query.UpdateEvent onUpdate = x => { if (x == q) updates++; };
        Query.OnUpdate += onUpdate;
        try
        {
            q.Init(from, server.EndPoint);
            q.ReachableTest();
            Run(q);

            Assert.Equal(QueryState.Replied, q.State);
            Assert.False(q.IsFailed);
            Assert.Equal(from, q.SeenAs);
            Assert.Equal(server.EndPoint, q.ReplyFrom);
            Assert.True(q.TwoAddresses);
            Assert.True(q.Waiter.WaitOne(0));
            Assert.Equal(2, updates); // sent, replied

            q.FullConeTest();
            Assert.False(q.IsFinished);
            Run(q);

            Assert.Equal(QueryState.Replied, q.State);
            Assert.Equal("Ch:I+P", q.RequestType);
            Assert.Equal(server.Alt.Port, q.RecvFrom.Port);
            lock (server.Requests)
            {
                // The first request carries flags 0 and the full-cone one carries 6; the second
                // request's first attribute, at offset 20 right after the header, has type 0x0003.
                Assert.Equal(new byte[] { 0, 6 }, server.Requests.Select(r => r[27]).ToArray());
                Assert.Equal(0x0003, r16(server.Requests[1], 20));
            }
        }
        finally { Query.OnUpdate -= onUpdate; }

        static int r16(byte[] b, int p) => b[p] * 256 + b[p + 1];
    }

    [Fact]
    public void UnansweredQueryResendsThenTimesOutAndLeavesStrayRepliesQueued()
    {
        using var server = new LoopbackStun("stray");
        using var sp = new SocketProcessor();
        sp.RegisterPacket<BindResp>();
        // Two attempts of 1.2 seconds each fit inside Run's roughly 4 seconds of polling.
        var q = new Query(sp) { mMaxAttempts = 2, mTimeOut = TimeSpan.FromMilliseconds(1200) };
        q.Init(new IPEndPoint(IPAddress.Loopback, LoopbackStun.FreePort()), server.EndPoint);
        q.PortRestrictedConeTest();
        Run(q);

        Assert.Equal(QueryState.TimedOut, q.State);
        Assert.True(q.IsFailed);
        Assert.Equal(2, q.Attempt);
        q.Process(); // the timeout stage signals the end
        Assert.True(q.IsFinished);
        Assert.True(q.RTT >= q.mTimeOut);
        lock (server.Requests)
        {
            Assert.Equal(2, server.Requests.Count);
            // Bytes 12 to 19 match in both requests, so the resend kept the transaction id.
            Assert.Equal(server.Requests[0].Skip(12).Take(8), server.Requests[1].Skip(12).Take(8)); // resent, same transaction
        }
        // the replies with another transaction id were not claimed by the query
        Assert.IsType<BindResp>(sp.GetIncomingPacket(1000));
        Assert.IsType<BindResp>(sp.GetIncomingPacket(1000));
        Assert.Null(sp.GetIncomingPacket(0));
    }

    [Fact]
    public void QueryFailsWhenItsLocalPortCannotBeBound()
    {
        // The blocker holds the port, so the query's bind to it fails on the first Process.
        using var blocker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var server = new LoopbackStun("silent");
        using var sp = new SocketProcessor();
        var q = new Query(sp);
        q.Init((IPEndPoint)blocker.Client.LocalEndPoint, server.EndPoint);
        q.ReachableTest();
        q.Process();

        Assert.Equal(QueryState.Failed, q.State);
        Assert.True(q.IsFailed);
        Assert.True(q.IsFinished);
    }

    [Fact]
    public void BindingPacketsParseBackAndMalformedOnesAreRejected()
    {
        var resp = new BindResp();
        resp.mMsg.MappedAddress = new AddressAttr(0x0001, "127.0.0.1", 5060);
        int size = 0;
        var data = resp.GetData(ref size);

        var parsed = Assert.IsType<BindResp>(new BindResp().BuildFrom(data, size));
        Assert.Equal(resp.mMsg.TransactID, parsed.mMsg.TransactID);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5060), parsed.mMsg.MappedAddress.EndPoint);
        Assert.Null(parsed.mMsg.ChangedAddress);

        // One byte short, the size no longer matches the header's length field.
        Assert.Null(new BindResp().BuildFrom(data, size - 1)); // length field disagrees
        Assert.Null(new BindReq().BuildFrom(data, size)); // a response is no request
        var req = new BindReq();
        req.mMsg.ChangeRequest = new ChangeReqAttr(true, false);
        var reqData = req.GetData(ref size);
        Assert.Equal(0x04, reqData[27]);
        Assert.IsType<BindReq>(new BindReq().BuildFrom(reqData, size));

        // an attribute whose length runs past the packet is dropped
        data[22] = 0x00; data[23] = 0x40;
        // Bytes 22 and 23 are the first attribute's length, now 64, which is more than the bytes
        // left. The mapped address is therefore dropped, while the packet itself still parses.
        Assert.Null(((BindResp)new BindResp().BuildFrom(data, data.Length)).mMsg.MappedAddress);
    }
}
