/*
 * Stand-in for the outside servers of the web-meeting bridge (008), run on its own: starts the cluster on
 * 127.0.0.1 with its files (certificate) in the folder given as first argument (default: the current one),
 * prints the proxy and the certificate a run of the bridge uses (HTTPS_PROXY, SSL_CERT_FILE), and runs
 * until stopped.
 */
using System.Runtime.InteropServices;

namespace WebMeetingCluster;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var cluster = new Cluster(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
        await cluster.StartAsync();
        Console.WriteLine("HTTPS_PROXY=" + cluster.ProxyUri);
        Console.WriteLine("SSL_CERT_FILE=" + cluster.CertificateFile);
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        // SIGTERM (a service manager's or a script's kill) stops it as Ctrl+C does
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        await stop.Task;
    }
}
