using System.Net;
using System.Net.Sockets;
using System.Text;
using Backend.Tests.Part058;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part038.CallHistoryReceiverTests;

namespace Backend.Tests.Part038;

/// <summary>
/// CDR export of the receiver (CDRENABLE, CDR_LOGGING_STYLE): a line a call, from the CDR_STRING
/// template, to a file (1: one file, 2: a file a call), to clients of a listening socket (3) or to a
/// CDR server it connects to (4), both on CDR_TCP_SOCKET.
/// </summary>
public class CdrOutputTests
{
    private const string Template = "^callid^;^from-no^;^to-dn^;^reason-terminated^\r\n";

    private static IPhoneSystem Ps => PhoneSystem.Root;

    private static void EnableCdr(string style, string path = null, string socket = null)
    {
        Ps.SetParameter("CDRENABLE", "0");
        Ps.SetParameter("CDR_STRING", Template);
        Ps.SetParameter("CDR_LOGGING_PATH", path ?? "");
        Ps.SetParameter("CDR_TCP_SOCKET", socket ?? "");
        Ps.SetParameter("CDR_LOGGING_STYLE", style);
        Ps.SetParameter("CDRENABLE", "1");
    }

    /// <summary>Runs one missed call through a receiver host; returns the expected line.</summary>
    private static async Task<string> Call(ReceiverHost host, string chid, string line, string caller, string extension)
    {
        await host.Send(InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false));
        return $"{chid};{caller};{extension};NoAnswerTimeout";
    }

    [Theory]
    [InlineData("1", "cdr.log")]
    [InlineData("2", "cdr-*.log")]
    public async Task CdrLineIsWrittenToFile(string style, string pattern)
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        var folder = Path.Combine(TestEnvironment.AppData, "cdr-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var host = new ReceiverHost(_ => EnableCdr(style, path: folder));
            var expected = await Call(host, chid, line, caller, extension);

            var files = await ReceiverHost.WaitFor(() => Task.FromResult(Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : []),
                f => f.Any(x => File.ReadAllText(x).Contains(chid)));
            Assert.Contains(expected, File.ReadAllText(Assert.Single(files)));
        }
        finally
        {
            Ps.SetParameter("CDRENABLE", "0");
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task CdrLineGoesToClientsOfTheListeningSocket()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        var port = ReceiverHost.FreePort();
        try
        {
            using var host = new ReceiverHost(_ => EnableCdr("3", socket: $"127.0.0.1:{port}"));
            using var client = new TcpClient();
            await ReceiverHost.WaitFor(async () =>
            {
                try { await client.ConnectAsync(IPAddress.Loopback, port); return true; }
                catch (SocketException) { return false; }
            }, ok => ok);
            await Task.Delay(500);   // the writer takes the accepted client
            var expected = await Call(host, chid, line, caller, extension);

            Assert.Contains(expected, await ReadUntil(client.GetStream(), chid));
        }
        finally
        {
            Ps.SetParameter("CDRENABLE", "0");
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task CdrLineGoesToTheCdrServer()
    {
        var extension = NewExtension();
        var line = NewLine();
        var caller = NewCaller();
        var chid = NewChid();
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            using var host = new ReceiverHost(_ => EnableCdr("4", socket: $"127.0.0.1:{port}"));
            using var connection = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var expected = await Call(host, chid, line, caller, extension);

            Assert.Contains(expected, await ReadUntil(connection.GetStream(), chid));
        }
        finally
        {
            Ps.SetParameter("CDRENABLE", "0");
            server.Stop();
            await ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    private static async Task<string> ReadUntil(NetworkStream stream, string text)
    {
        var got = new StringBuilder();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (!got.ToString().Contains(text))
        {
            var n = await stream.ReadAsync(buffer, timeout.Token);
            if (n == 0)
                break;
            got.Append(Encoding.UTF8.GetString(buffer, 0, n));
        }
        return got.ToString();
    }
}
