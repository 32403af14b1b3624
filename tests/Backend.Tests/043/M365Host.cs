using _BRIVOLIA.Extension.Hosting;
using Autofac;
using GenericUtilsNet;
using Graph.Access;
using Graph.Access.Configuration;
using Integration.Microsoft365;
using Integration.Microsoft365.Autofac;
using Integration.Microsoft365.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using QuareZa;
using Quartz;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part043;

/// <summary>
/// The licence service the programs give (over QuareZa.License with the record kept in the
/// configuration); the licence server stand-in refuses, so it answers unlicensed.
/// </summary>
public sealed class SystemLicence : ILicenseService
{
    private readonly License license = new(PhoneSystem.Root);

    public SystemLicence() => license.LoadLicense();

    public string FacilityId => license.Response.FacilityId;
    public bool IsLicenseExpired => !license.IsValid;
    public bool IsProfessional => license.IsProfessional();
    public bool IsEnterprise => license.IsEnterprise();
    public ModuleInfo GetModuleInfo(ModuleId mod_id) => license.GetModuleInfo(mod_id);
    public int GetLicensedFeatureAmount(LicenseFeature licenseFeature) => license.GetLicensedFeatureAmount(licenseFeature);
    public bool IsFunctionalityEnabled(Functionality feat) => license.IsFunctionalityEnabled(feat);
}

/// <summary>
/// The shortest start of the programs that host the part (the back-end service and the management
/// console): UsePhoneSystemHost with GraphAccessModule and the part's module, Quartz with its
/// hosted service and the IScheduler singleton, memory cache, TimeProvider, the HTTP client
/// factory (whose handler is the played cloud) and the part's hosted services, which only the
/// back-end service adds (the management console, 004's host, registers the module alone). Extra
/// modules and services (004's) are added by the caller.
/// </summary>
public sealed class M365Host : IAsyncDisposable
{
    public IHost Host { get; }
    public readonly List<JobKey> Executed = [];

    M365Host(IHost host) => Host = host;

    public IServiceProvider Services => Host.Services;
    public T Get<T>() => Services.GetRequiredService<T>();
    public IScheduler Scheduler => Get<IScheduler>();

    public static async Task<M365Host> Start(PlayedCloud cloud, Action<ContainerBuilder> modules = null, Action<IServiceCollection> services = null,
        bool integrationServices = true)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        TestEnvironment.ResetQuartzLogging();
        var built = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "M365Tests", LogFilename = "M365Tests.log" }, b =>
            {
                b.RegisterType<SystemLicence>().As<ILicenseService>().SingleInstance();
                b.RegisterModule<GraphAccessModule>();
                b.RegisterModule<Microsoft365IntegrationModule>();
                modules?.Invoke(b);
            })
            .ConfigureServices(s =>
            {
                s.AddQuartz();
                s.AddQuartzHostedService();
                s.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>().GetScheduler().Result);
                s.AddMemoryCache();
                s.AddSingleton(TimeProvider.System);
                s.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => cloud);
                if (integrationServices)
                {
                    s.AddHostedService<Microsoft365IntegrationService>();
                    s.AddHostedService<Microsoft365UserWatcherService>();
                    s.AddHostedService<Microsoft365TenantService>();
                    s.AddHostedService<Integration.Microsoft365.Events.Interproc.EventSyncConsumer>();
                }
                services?.Invoke(s);
            })
            .Build();
        var host = new M365Host(built);
        var scheduler = host.Scheduler;
        scheduler.ListenerManager.AddJobListener(new Listener(host.Executed));
        await built.StartAsync();
        TestEnvironment.ResetQuartzLogging();
        return host;
    }

    /// <summary>Waits until a job of the group has run <paramref name="count"/> times.</summary>
    public async Task WaitExecuted(string group, int count = 1)
    {
        for (var i = 0; i < 300; i++)
        {
            lock (Executed)
                if (Executed.Count(k => k.Group == group) >= count) return;
            await Task.Delay(50);
        }
        throw new TimeoutException($"job of {group} did not run {count} time(s)");
    }

    public static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 300; i++)
        {
            if (condition()) return;
            await Task.Delay(50);
        }
        throw new TimeoutException(what);
    }

    /// <summary>Fires no more triggers and lets running jobs end first: the scheduler does not wait
    /// for them on shutdown, and a sync still running would unlink the next test's extensions.</summary>
    public async ValueTask DisposeAsync()
    {
        await Scheduler.Standby();
        for (int i = 0, idle = 0; i < 300 && idle < 4; i++)
        {
            idle = (await Scheduler.GetCurrentlyExecutingJobs()).Count == 0 ? idle + 1 : 0;
            await Task.Delay(50);
        }
        await Host.StopAsync();
        Host.Dispose();
    }

    sealed class Listener(List<JobKey> executed) : IJobListener
    {
        public string Name => "executed";
        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            lock (executed) executed.Add(context.JobDetail.Key);
            return Task.CompletedTask;
        }
    }
}
