using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WebMeetingCluster;

namespace Backend.Tests.Part008;

/// <summary>
/// The web-meeting bridge's outside servers for this test process (stubs/WebMeetingCluster): made before any test
/// runs, so that every HTTP handler of the process (the bridge's router sender and channels among them) sends the
/// names under the router domain through the cluster's proxy, and the process trusts its certificate through
/// SSL_CERT_FILE (set in the native environment, which the TLS library reads when it first loads its roots).
/// Other names go as before. The cluster starts when first used.
/// </summary>
internal static class WebMeetingClusterRun
{
    public static Cluster Cluster { get; private set; }
    static Task started;

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        Cluster = new Cluster(Path.Combine(Path.GetTempPath(), "webmeetingcluster"));
        if (OperatingSystem.IsLinux())
            setenv("SSL_CERT_FILE", Cluster.CertificateFile, 1);
        HttpClient.DefaultProxy = new DomainProxy(HttpClient.DefaultProxy);
    }

    public static Task Started
    {
        get { lock (Cluster) return started ??= Cluster.StartAsync(); }
    }

    private sealed class DomainProxy(IWebProxy other) : IWebProxy
    {
        public ICredentials Credentials { get; set; }

        private static bool Ours(Uri uri) => uri.Host.EndsWith("." + Cluster.Domain, StringComparison.OrdinalIgnoreCase);

        public Uri GetProxy(Uri destination)
        {
            if (!Ours(destination))
                return other.GetProxy(destination);
            Started.GetAwaiter().GetResult();
            return Cluster.ProxyUri;
        }

        public bool IsBypassed(Uri host) => !Ours(host) && other.IsBypassed(host);
    }
}
