using ExtensionUtils.Passwords;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;
using System.Net;
using Xunit;

namespace Backend.Tests.Part067;

[CollectionDefinition(Name)]
public sealed class ManagementConsoleCollection : ICollectionFixture<ManagementConsoleCollection.HostLifetime>
{
    public const string Name = "Part067";

    public sealed class HostLifetime : IDisposable
    {
        public void Dispose()
        {
            if (ManagementConsoleHost.Started)
                ManagementConsoleHost.Host.StopAsync().GetAwaiter().GetResult();
        }
    }
}

/// <summary>
/// The program's own host (Program.CreateHostBuilder), listening on 127.0.0.1 with an ephemeral
/// port instead of its fixed one and Unix socket. One host a run (049's client manager is static).
/// </summary>
internal static class ManagementConsoleHost
{
    static readonly Lazy<IHost> host = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        Directory.CreateDirectory(GenericUtilsNet.PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(GenericUtilsNet.PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        // parameters a running system has, read when the modules start (the codec lists set at install: the client provisioning file lists them;
        // the provisioning folder the phones are given, where the web meetings' logo is looked for)
        foreach (var (name, value) in new[] { ("WEB_ROOT_EXT_SEC", "https://127.0.0.1:5001/"), ("MYPHONE_LINK_EXT_SEC", "https://127.0.0.1:5001/"), ("VERSION", "20.0.4.100"), ("MS_LOCAL_CODEC_LIST", "opus PCMU PCMA G722"), ("MS_EXTERNAL_CODEC_LIST", "PCMU PCMA G722"),
                     ("PROVISIONING_FOLDER_ROOT", Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "provisioning")), ("PROVISIONING_FOLDER", "prov") })
            if (string.IsNullOrEmpty(PhoneSystem.Root.GetParameterValue(name)))
                PhoneSystem.Root.SetParameter(name, value);
        // the console takes the company mode into its access policies when it starts: started as a multi-company install (062's reports and exports ask no paid licence there), then set back as found
        var mode = PhoneSystem.Root.GetParameterValue("MULTICOMPANYMODE");
        PhoneSystem.Root.SetParameter("MULTICOMPANYMODE", "1");
        TestEnvironment.ResetQuartzLogging();
        var built = ManagementConsoleJS.Program.CreateHostBuilder([])
            .ConfigureServices(s =>
            {
                s.Configure<KestrelServerOptions>(k => k.Listen(IPAddress.Loopback, 0));
                s.AddHostedService<OwnAddressSetting>();
                // Google's APIs as 023's tests play them: what the played sign-in asks or signs meets the played Google, the rest goes out as it would
                s.AddHttpClient("allowsDecompression").AddHttpMessageHandler(() => new Part023.PlayedGoogle.Router());
                s.AddHttpClient("disallowsDecompression").AddHttpMessageHandler(() => new Part023.PlayedGoogle.Router());
            })
            .Build();
        built.Start();
        built.Services.GetRequiredService<Microsoft.AspNetCore.Authorization.IAuthorizationPolicyProvider>();
        PhoneSystem.Root.SetParameter("MULTICOMPANYMODE", mode ?? "0");
        TestEnvironment.ResetQuartzLogging();
        return built;
    });

    public static bool Started => host.IsValueCreated;
    public static IHost Host => host.Value;

    public static Uri BaseAddress => new(Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/");

    public static HttpClient Client() => new() { BaseAddress = BaseAddress };

    /// <summary>
    /// Started after the server has bound its ephemeral port and before the gateway (005), which the
    /// container starts last: points the gateway's setting at this host's own MyPhone endpoint.
    /// </summary>
    sealed class OwnAddressSetting(IServer server, IConfiguration configuration) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            configuration["GatewayService:MyPhoneUri"] = server.Features.Get<IServerAddressesFeature>().Addresses.First() + "/MyPhone/MPWebService.asmx";
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    static int next = Random.Shared.Next(0, 9000);

    /// <summary>A saved extension (number 67xxxxx) with a web password; the caller removes it.</summary>
    public static Extension MakeUser(string password)
    {
        _ = Host;
        var ps = PhoneSystem.Root;
        var ext = ps.GetTenant().CreateExtension("67" + Interlocked.Increment(ref next).ToString("D5"));
        ext.FirstName = "Web";
        ext.LastName = "User";
        ext.EmailAddress = ext.Number + "@test.local";
        ext.SetUserPassword(ps, password);
        ext.Save();
        return ext;
    }
}
