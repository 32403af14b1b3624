/*
 * Runs a pyftpdlib FTP server as a child python3 process over a new temporary folder on loopback,
 * so FTP tests can check uploaded files directly under Root. The port is found free just before
 * the server starts. The constructor returns only once a TCP connect to that port succeeds.
 * Dispose stops the process and removes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Backend.Tests.Part015;

/// <summary>
/// A local FTP server for the FTP tests: Debian's python3-pyftpdlib serving a fresh temporary
/// folder on 127.0.0.1 at a free port, user "tester" with write rights.
/// </summary>
public sealed class FtpServerFixture : IDisposable
{
    public const string User = "tester";
    public const string Password = "secret15";

    private readonly Process _server;

    public string Root { get; }
    public int Port { get; }

    public FtpServerFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "ftp015-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);

        // Binding port 0 makes the system pick a free port; the listener is stopped at once so the
        // server can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {Port} -w -d {Root} -u {User} -P {Password}")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        })!;
        // Both redirected streams are read and thrown away so the child never blocks on a full
        // output pipe.
        _server.ErrorDataReceived += (_, _) => { };
        _server.OutputDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();

        var until = DateTime.UtcNow.AddSeconds(20);
        // Polls every 100 ms. The exception filter lets a failed connect retry only while under 20
        // seconds and while the server still runs; otherwise the SocketException leaves the
        // constructor.
        while (true)
        {
            try
            {
                using var c = new TcpClient();
                c.Connect(IPAddress.Loopback, Port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !_server.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Url(string path = "") => $"ftp://127.0.0.1:{Port}/{path}";

    public void Dispose()
    {
        if (!_server.HasExited)
            _server.Kill();
        _server.Dispose();
        Directory.Delete(Root, true);
    }
}
