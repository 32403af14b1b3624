/*
 * Drives the two PMS link classes directly over loopback sockets: TCPClientConn dials a
 * TcpListener acting as the PMS, and a raw Socket dials TCPServerCon. Both links share one stop
 * event and push each parsed record into one queue, which Dequeue polls. Read and Write work on
 * the raw socket side with Latin1, so each character is one byte. Every link and listener is
 * registered in a Stopper, and Dispose signals the stop event before stopping them all.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using syleZa;
using Xunit;

namespace Backend.Tests.Part057;

/// <summary>
/// The PMS link classes on their own (MessageHandler opens them only behind the licence check):
/// the client against a listener on 127.0.0.1 playing the PMS, the server with a 127.0.0.1 client.
/// </summary>
public sealed class PmsLinkTests : IDisposable
{
    /// <summary>
    /// Frame delimiters around every record on the wire.
    /// </summary>
    private const char STX = '\u0002', ETX = '\u0003';
    /// <summary>
    /// Handed to every link as its stop signal; set once in Dispose.
    /// </summary>
    private readonly ManualResetEvent _stop = new(false);
    /// <summary>
    /// Links enqueue parsed records here: strings for Fidelio, UHLLObj for LogicLink and MyPmsObj
    /// from the server.
    /// </summary>
    private readonly ConcurrentQueue<object> _queue = new();
    private readonly List<IDisposable> _dispose = [];

    public void Dispose()
    {
        _stop.Set();
        foreach (var d in _dispose)
            d.Dispose();
    }

    /// <summary>
    /// ReuseAddress lets the reconnect test bind the same port again right after stopping the first
    /// listener.
    /// </summary>
    private static TcpListener Listen(int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Loops because one receive can return fewer bytes than asked; the 10 s token ends a wait for
    /// bytes that never come by throwing OperationCanceledException.
    /// </summary>
    private static async Task<string> Read(Socket socket, int length)
    {
        var buffer = new byte[length];
        var read = 0;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (read < length)
            read += await socket.ReceiveAsync(buffer.AsMemory(read), timeout.Token);
        return Encoding.Latin1.GetString(buffer);
    }

    private static Task Write(Socket socket, string text) => socket.SendAsync(Encoding.Latin1.GetBytes(text));

    /// <summary>
    /// Collects up to count records within 10 s and returns whatever arrived, so a short list fails
    /// the caller's assertion instead of hanging.
    /// </summary>
    private async Task<List<object>> Dequeue(int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var list = new List<object>();
        while (list.Count < count && DateTime.UtcNow < deadline)
        {
            if (_queue.TryDequeue(out var o)) list.Add(o);
            else await Task.Delay(20);
        }
        return list;
    }

    private static async Task<T> Within<T>(Task<T> task, int seconds = 15) => await task.WaitAsync(TimeSpan.FromSeconds(seconds));

    [Fact]
    public async Task Client_connects_frames_both_ways_and_reconnects_after_the_listener_drops()
    {
        var pms = Listen();
        var port = ((IPEndPoint)pms.LocalEndpoint).Port;
        var client = new TCPClientConn(NullLogger.Instance, _stop, "127.0.0.1", port, _queue, SuppProtocols.Fidelio);
        var connected = new SemaphoreSlim(0);
        // Released on every connect, so the second WaitAsync below counts the reconnection.
        client.Connected += (_, _) => connected.Release();
        client.Start();
        _dispose.Add(new Stopper(client));

        var socket = await Within(pms.AcceptSocketAsync());
        Assert.True(await connected.WaitAsync(10_000));
        Assert.Equal("127.0.0.1", client.GetRemoteAddress());

        var linkStart = $"{STX}LS|DA250101|TI120000|{ETX}";
        client.SendMessage(linkStart);
        // The PMS side receives exactly the text passed to SendMessage, STX and ETX included.
        Assert.Equal(linkStart, await Read(socket, linkStart.Length));
        // a supported record split over two writes, then one the module does not handle
        await Write(socket, $"{STX}GI|RN101|G");
        await Task.Delay(200);
        await Write(socket, $"NLee|{ETX}{STX}XX|RN101|{ETX}");
        // The two halves are joined into one record, stored without STX and ETX; the XX record is
        // dropped, so only one item arrives.
        Assert.Equal(["GI|RN101|GNLee|"], await Dequeue(1));

        // the PMS goes away and comes back on the same port: the client retries until it connects
        socket.Dispose();
        pms.Stop();
        await Task.Delay(500);
        // After the drop the client reports no remote address while it retries.
        Assert.Null(client.GetRemoteAddress());
        pms = Listen(port);
        using var again = await Within(pms.AcceptSocketAsync());
        Assert.True(await connected.WaitAsync(10_000));
        client.SendMessage("again");
        Assert.Equal("again", await Read(again, 5));
        pms.Stop();
        // Nothing besides the GI record was ever queued.
        Assert.Empty(_queue);
    }

    [Fact]
    public async Task Client_reads_LogicLink_frames_and_keeps_only_the_supported_types()
    {
        var pms = Listen();
        _dispose.Add(new Stopper(pms));
        var client = new TCPClientConn(NullLogger.Instance, _stop, "127.0.0.1", ((IPEndPoint)pms.LocalEndpoint).Port, _queue, SuppProtocols.LogicLink);
        client.Start();
        _dispose.Add(new Stopper(client));
        using var socket = await Within(pms.AcceptSocketAsync());

        // STX, type, dmm, two spare characters, transaction, sequence, fields (id, length, data), ETX and one check byte
        await Write(socket, $"{STX}99001  00070008174003101{ETX}x{STX}14001  00120034174003101008007Ann Lee{ETX}x");

        // The type 99 frame is discarded, leaving one. In the kept frame, 14 is the type and 001
        // the dmm, and 0012 and 0034 give transaction 12 and sequence 34. Then 174 003 101 is
        // field 174 of length 3 holding 101, and 008 007 is field 8 holding the seven characters
        // Ann Lee.
        var frame = Assert.IsType<UHLLObj>(Assert.Single(await Dequeue(1)));
        Assert.Equal((14, "001", 12, 34), (frame.messType, frame.dmm, frame.transaction, frame.seqNo));
        Assert.Equal([(174, "101"), (8, "Ann Lee")], frame.messageList.Select(m => (m.dfID, m.data)));
    }

    [Fact]
    public async Task Client_waits_for_a_LogicLink_check_byte_that_arrives_with_the_next_frame()
    {
        var pms = Listen();
        _dispose.Add(new Stopper(pms));
        var client = new TCPClientConn(NullLogger.Instance, _stop, "127.0.0.1", ((IPEndPoint)pms.LocalEndpoint).Port, _queue, SuppProtocols.LogicLink);
        client.Start();
        _dispose.Add(new Stopper(client));
        using var socket = await Within(pms.AcceptSocketAsync());

        // This frame stops at ETX; its check byte comes 300 ms later at the start of the next
        // write.
        await Write(socket, $"{STX}15001  00010001174003101{ETX}");
        await Task.Delay(300);
        await Write(socket, $"x{STX}14001  00020002174003102{ETX}x");

        var frames = (await Dequeue(2)).Cast<UHLLObj>().Select(f => (f.messType, f.transaction, f.messageList[0].data));
        // Both frames are kept in order, so the client waited for the late check byte instead of
        // losing the first frame.
        Assert.Equal([(15, 1, "101"), (14, 2, "102")], frames);
    }

    [Fact]
    public async Task Server_accepts_the_PMS_turns_each_function_into_a_MyPmsObj_sends_queued_text_and_takes_a_new_connection()
    {
        // Port 0 picks a free port; LocalPort tells the clients where to connect.
        var server = new TCPServerCon(NullLogger.Instance, _stop, "127.0.0.1", 0, _queue);
        var connected = new SemaphoreSlim(0);
        server.Connected += (_, _) => connected.Release();
        server.Start();
        _dispose.Add(new Stopper(server));

        var pms = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await pms.ConnectAsync(IPAddress.Loopback, server.LocalPort);
        Assert.True(await connected.WaitAsync(10_000));
        Assert.Equal("127.0.0.1", server.GetRemoteAddress());

        await Write(pms, string.Concat(new[]
        {
            "CheckIn|101", "checkout|102", "Name|103|FNAME=Ann|LNAME=Lee", "Name4|104|TOEXT=105|LNAME=Lee", "DND|106|DNDSTATE=1",
            "MessWaiting|107|MESSWAITSTAT=0", "CallRestr|108|RESTRSTAT=2", "WakeUp|109|TIME=0630", "WakeUp|110|TIME=", "Lunch|111",
        }.Select(f => STX + f + ETX)));
        // Ten functions go out but nine records are expected: Lunch is not turned into a MyPmsObj,
        // lowercase checkout still maps to CheckOut, and TIME= keeps an empty value.
        var received = (await Dequeue(9)).Cast<MyPmsObj>().Select(o => (o.FuctionType, o.ExtNo, string.Join(",", o.Variables.Select(v => v.Key + "=" + v.Value))));
        Assert.Equal(
        [
            (FctType.CheckIn, "101", ""), (FctType.CheckOut, "102", ""), (FctType.Name, "103", "FNAME=Ann,LNAME=Lee"),
            (FctType.Name4, "104", "TOEXT=105,LNAME=Lee"), (FctType.DND, "106", "DNDSTATE=1"), (FctType.MessWaiting, "107", "MESSWAITSTAT=0"),
            (FctType.CallRestr, "108", "RESTRSTAT=2"), (FctType.WakeUp, "109", "TIME=0630"), (FctType.WakeUp, "110", "TIME="),
        ], received);
        // Waiting a little longer shows that Lunch did not arrive late.
        await Task.Delay(200);
        Assert.Empty(_queue);

        server.SendMessage($"{STX}MW 1   101{ETX}");
        // Twelve characters: STX, the ten characters MW 1   101, and ETX.
        Assert.Equal($"{STX}MW 1   101{ETX}", await Read(pms, 12));

        // the PMS drops the link and connects again
        pms.Dispose();
        using var again = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await again.ConnectAsync(IPAddress.Loopback, server.LocalPort);
        Assert.True(await connected.WaitAsync(10_000));
        server.SendMessage($"{STX}MNB 12*3{ETX}");
        Assert.Equal($"{STX}MNB 12*3{ETX}", await Read(again, 10));
        await Write(again, $"{STX}CheckIn|201{ETX}");
        Assert.Equal("201", Assert.IsType<MyPmsObj>(Assert.Single(await Dequeue(1))).ExtNo);
    }

    /// <summary>Stops a link or listener when the test ends.</summary>
    private sealed class Stopper(object item) : IDisposable
    {
        /// <summary>
        /// Listeners are stopped directly; anything else must be a link implementing
        /// IPMSConnection.
        /// </summary>
        public void Dispose()
        {
            if (item is TcpListener l) l.Stop();
            else ((IPMSConnection)item).Stop();
        }
    }
}
