/*
 * Runs a small SMTP server for tests on a loopback port the OS picks. The constructor starts
 * listening and launches an accept loop that serves each connection concurrently. A session greets
 * with 220 and replies to each command, collects the RCPT addresses, and at DATA stores one
 * message with its recipients joined by commas. Messages returns a locked copy, so tests can poll
 * while sessions add to it. Dispose stops the listener, which ends the accept loop through the
 * exceptions it catches.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Backend.Tests.Part025;

/// <summary>An SMTP server on 127.0.0.1 that takes any number of sessions and keeps each message (recipients and DATA).</summary>
internal sealed class SmtpInbox : IDisposable
{
    /// <summary>
    /// Port 0 makes the OS choose a free port; the chosen port is read back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<(string To, string Data)> _messages = [];

    public SmtpInbox()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Not awaited; the loop runs until the listener is stopped.
        _ = AcceptAsync();
    }

    public int Port { get; }

    public (string To, string Data)[] Messages
    {
        get { lock (_messages) return _messages.ToArray(); }
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                // Not awaited, so several sessions run at once and a slow client doesn't block new
                // connections.
                _ = ServeAsync(client);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        // Latin1 maps each byte to one char, so 8-bit message bytes pass through unchanged.
        var reader = new StreamReader(stream, Encoding.Latin1);
        // AutoFlush sends each reply at once, because the client waits for it before its next
        // command.
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost");
        var to = new List<string>();
        // A null line means the client closed the stream, which ends the session without QUIT.
        while (await reader.ReadLineAsync() is { } line)
        {
            var command = line.Split(' ')[0].ToUpperInvariant();
            if (command == "EHLO")
            {
                await writer.WriteLineAsync("250 localhost");
                continue;
            }
            if (command == "RCPT")
                to.Add(line[(line.IndexOf(':') + 1)..].Trim(' ', '<', '>'));
            if (command == "DATA")
            {
                await writer.WriteLineAsync("354 go on");
                var text = new StringBuilder();
                // Reads up to the lone "." line and removes dot-stuffing, so "..x" is stored as
                // ".x".
                while ((line = await reader.ReadLineAsync()) != ".")
                    text.Append(line!.StartsWith("..") ? line[1..] : line).Append("\r\n");
                lock (_messages)
                    _messages.Add((string.Join(",", to), text.ToString()));
                // Cleared so the next message in the same session starts with no recipients.
                to.Clear();
            }
            else if (command == "QUIT")
            {
                await writer.WriteLineAsync("221 bye");
                break;
            }
            // Every command other than EHLO and QUIT gets 250, including MAIL, RCPT, unknown verbs
            // and the end of DATA.
            await writer.WriteLineAsync("250 ok");
        }
    }

    public void Dispose() => _listener.Stop();
}
