using System.Net;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Firmwares.Autofac;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.SBC.Autofac;
using Autofac;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Graph.Access;
using Integration.Google.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ProductUpdater.Autofac;
using ProductUpdater.Schedule;
using ProductUpdater.Services;
using QuareZa;
using Quartz;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates.Autofac;

namespace Backend.Tests.Part035;

/// <summary>
/// The update restriction the start gives until the API part joins: updates are refused while the
/// licence's review status is suspended, under review or caution (over 011's License; the licence
/// server stand-in refuses, so no record loads and the review stays pending: updates are refused).
/// </summary>
public sealed class ReviewStatusRestriction : IUpdatesRestrictionProvider
{
    private readonly License license = new(PhoneSystem.Root);

    public ReviewStatusRestriction() => license.LoadLicense();

    public bool IsUpdatesAllowed() =>
        license.Response.ReviewStatus is not (ReviewStatusEnum.REVIEW_SUSPENDED or ReviewStatusEnum.REVIEWING or ReviewStatusEnum.REVIEW_CAUTION);
}

/// <summary>
/// The shortest start of the management console as it hosts the updater: UsePhoneSystemHost with the
/// modules the updater's services rest on (firmwares, templates, mail, SBC) and its two modules,
/// LinuxPhoneSystemUpdate as the console registers it on Linux, Quartz and ScheduledUpdateService.
/// </summary>
public sealed class UpdaterHost : IAsyncDisposable
{
    public IHost Host { get; }
    UpdaterHost(IHost host) => Host = host;
    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public static async Task<UpdaterHost> Start(Action<ContainerBuilder> modules = null)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        TestEnvironment.ResetQuartzLogging();
        var built = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "UpdaterTests", LogFilename = "UpdaterTests.log" }, b =>
            {
                b.RegisterType<ReviewStatusRestriction>().As<IUpdatesRestrictionProvider>().SingleInstance();
                b.RegisterModule<FirmwaresModule>();
                b.RegisterModule<ExtensionUtilsModule>();
                b.RegisterModule<TemplateModule>();
                b.RegisterModule<GraphAccessModule>();
                b.RegisterModule<SollavexMailModule>();
                b.RegisterModule<IntegrationGoogleModule>();
                b.RegisterModule<SbcModule>();
                b.RegisterModule<ProductUpdaterModule>();
                b.RegisterModule<ProductUpdaterAutoActivateModule>();
                if (OperatingSystem.IsLinux())
                    b.RegisterType<LinuxPhoneSystemUpdate>().AsSelf().As<IUpdateFinalizer>().As<ISecurityUpdatesInstaller>();
                modules?.Invoke(b);
            })
            .ConfigureServices(s =>
            {
                s.AddQuartz();
                s.AddQuartzHostedService();
                s.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>().GetScheduler().Result);
                s.AddMemoryCache();
                s.AddHttpClient();
                s.AddGoogleAPISupport();
                s.AddHostedService<ScheduledUpdateService>();
            })
            .Build();
        await built.StartAsync();
        TestEnvironment.ResetQuartzLogging();
        return new UpdaterHost(built);
    }

    public async ValueTask DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
    }
}

/// <summary>The update server: files the test lays out, served over HTTP on 127.0.0.1 (port 0 picked free).</summary>
public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, byte[]> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Requested { get; } = [];
    public string Url { get; }

    public UpdateServer()
    {
        var port = Part021.SmtpSink.FreePort();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Serve();
    }

    public void Add(string path, string text) => Files[path] = System.Text.Encoding.UTF8.GetBytes(text);

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            lock (Requested) Requested.Add(path);
            if (Files.TryGetValue(path, out var body))
            {
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
