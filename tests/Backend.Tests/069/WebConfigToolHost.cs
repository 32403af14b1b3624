using System.Diagnostics;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PbxWebConfigTool;
using PostInstall;

namespace Backend.Tests.Part069;

/// <summary>
/// The web configuration tool's host as its Program builds it (Autofac, Startup, Kestrel on the
/// tool's port, the parsed command line as a singleton), on 127.0.0.1 and a free port, with the
/// systemctl stand-in first on PATH and its state in a folder of the test's own.
/// </summary>
public sealed class WebConfigToolHost : IAsyncDisposable
{
    public IHost Host { get; }
    public HttpClient Client { get; }
    public string ServicesDir { get; }

    public WebConfigToolHost()
    {
        var stub = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stub, "stubs", "systemctl", "systemctl")))
            stub = Path.GetDirectoryName(stub);
        stub = Path.Combine(stub, "stubs", "systemctl");
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stub + ":"))
            Environment.SetEnvironmentVariable("PATH", stub + ":" + Environment.GetEnvironmentVariable("PATH"));
        ServicesDir = Path.Combine(TestEnvironment.AppData, "systemctl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ServicesDir);
        Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", ServicesDir);
        File.WriteAllText(Path.Combine(ServicesDir, "postgresql.service"), "");

        Strings.LoadLocalizedStrings();
        var port = Part021.SmtpSink.FreePort();
        var args = new ParametersParser().Parse(["-port", port.ToString(), "-nobrowser"]);
        var root = Path.Combine(TestEnvironment.AppData, "069-root");
        Directory.CreateDirectory(Path.Combine(root, "wwwroot"));
        Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices(services => services.AddSingleton(args))
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureWebHostDefaults(web => web
                .UseContentRoot(root)
                .UseStartup<Startup>()
                .UseUrls($"http://127.0.0.1:{port}")
                .UseWebRoot("wwwroot"))
            .Build();
        Host.Start();
        Client = new HttpClient(new HttpClientHandler { UseCookies = true }) { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await Host.StopAsync();
        Host.Dispose();
        Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", null);
    }
}

/// <summary>
/// A PostgreSQL cluster of the test's own (initdb into a temporary folder, run as the postgres
/// user on a free port of 127.0.0.1), so that what drops databases and changes the password does
/// so there and not on the shared cluster. The superuser is phonesystem (password phonesystem).
/// With socketOnly it listens on no TCP port, only on the socket of port 5432 in its folder
/// (SocketFolder), where local connections need no password.
/// </summary>
public sealed class PrivateCluster : IDisposable
{
    private const string Bin = "/usr/lib/postgresql/15/bin";
    private readonly string dir;
    public int Port { get; }
    public string SocketFolder => dir;

    public PrivateCluster(bool socketOnly = false)
    {
        Port = socketOnly ? 5432 : Part021.SmtpSink.FreePort();
        dir = Path.Combine("/tmp", "pg069-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "pw"), "phonesystem\n");
        Run("chown", "-R", "postgres", dir);
        AsPostgres($"{Bin}/initdb", "-D", $"{dir}/data", "-U", "phonesystem", "--auth-host=scram-sha-256", "--auth-local=trust", $"--pwfile={dir}/pw");
        AsPostgres($"{Bin}/pg_ctl", "-D", $"{dir}/data", "-l", $"{dir}/log", "-w", "-o", $"-p {Port} -k {dir} -c listen_addresses={(socketOnly ? "''" : "127.0.0.1")}", "start");
    }

    private static void Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        var error = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error.Result}");
    }

    private static void AsPostgres(params string[] command) => Run("runuser", ["-u", "postgres", "--", .. command]);

    public void Dispose()
    {
        try { AsPostgres($"{Bin}/pg_ctl", "-D", $"{dir}/data", "-m", "immediate", "stop"); }
        finally { Directory.Delete(dir, true); }
    }
}
