using _BRIVOLIA.Extension.Hosting;
using _torreLin;
using Autofac;
using ExtensionUtils.Autofac;
using Integration.Google;
using Integration.Google.Autofac;
using Integration.Google.Workspace;
using Integration.Google.Workspace.Autofac;
using Integration.Google.Workspace.CalendarEvents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuareZa;
using Quartz;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part023;

/// <summary>
/// The shortest start of the Workspace integration as the hosting program (025) builds it:
/// UsePhoneSystemHost with the ExtensionUtils, Google and Workspace modules and 025's licence
/// service, the Google API support, Quartz with its hosted service and the IScheduler singleton,
/// then the integration's three hosted services. Google is played behind the Google HTTP client
/// factory.
/// </summary>
internal static class WorkspaceHost
{
    public const string SyncTime = "06:45:00";

    public static readonly PlayedGoogle Played = new();

    private static readonly Lazy<Task<IHost>> Shared = new(StartAsync);

    public static IHost Instance => Shared.Value.Result;

    public static T Resolve<T>() => Instance.Services.GetRequiredService<T>();

    public static IPhoneSystem Ps => PhoneSystem.Root;

    private static async Task<IHost> StartAsync()
    {
        Part058.ExtensionUtilsHost.InstallSampleIni();
        Ps.SetParameter("GW_SYNC_TIME", SyncTime);
        Prepare();
        TestEnvironment.ResetQuartzLogging();
        var host = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "torreLin01", LogFilename = "WorkspaceTests.log" }, builder =>
            {
                builder.RegisterModule<ExtensionUtilsModule>();
                builder.RegisterType<LicenseService>().AsSelf().As<ILicenseService>().SingleInstance();
                // 025 has the clock from the user data module (039).
                builder.RegisterInstance(TimeProvider.System).SingleInstance();
                builder.RegisterModule<IntegrationGoogleModule>();
                builder.RegisterModule<GoogleWorkspaceIntegrationModule>();
                builder.RegisterInstance<global::Google.Apis.Http.IHttpClientFactory>(new Part021.GoogleHttpFactory(Played));
            })
            .ConfigureServices(services =>
            {
                services.AddGoogleAPISupport();
                services.AddQuartz(q => q.SchedulerName = "WorkspaceTests" + Guid.NewGuid().ToString("N"));
                services.AddQuartzHostedService();
                services.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>().GetScheduler().Result);
                services.AddHostedService<GoogleWorkspaceIntegrationService>();
                services.AddHostedService<GoogleWorkspaceUserWatcherService>();
                services.AddHostedService<GoogleCalendarSyncRequestConsumer>();
            })
            .Build();
        await host.StartAsync();
        TestEnvironment.ResetQuartzLogging();
        return host;
    }

    /// <summary>
    /// The settings a test starts from: the Workspace settings exist (the repository follows
    /// updates of them, other tests delete them) and the webhook root is this test's, with no
    /// other port (another part's tests set one).
    /// </summary>
    public static void Prepare()
    {
        if (Ps.GetParameterValue("GOOGLE_WORKSPACE_CONFIG") == null)
            Ps.SetParameter("GOOGLE_WORKSPACE_CONFIG", "");
        Ps.SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.played.test:5001/");
        Ps.SetParameter("ALTERNATE_HTTPS_EXT_PORT", "");
    }

    /// <summary>
    /// Ends a directory renewal that waits out its secret overlap (the job would hold later runs
    /// back for two minutes) and forgets the secrets, so the next renewal has no overlap.
    /// </summary>
    public static void ResetDirectorySecrets()
    {
        var scheduler = Resolve<IScheduler>();
        var key = new JobKey("SOLLAVEX-GW-Directory", "GW-Directory");
        scheduler.Interrupt(key).Wait();
        Until(() => scheduler.GetCurrentlyExecutingJobs().Result.All(j => !j.JobDetail.Key.Equals(key))).Wait();
        Ps.DeleteParameter("GW_NOTIFICATION_SECRET");
        Ps.DeleteParameter("GW_OLD_NOTIFICATION_SECRET");
    }

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                lock (Played.All)
                    throw new TimeoutException("condition not met; requests: " + string.Join(", ", Played.All.Select(r => r.Request.Method + " " + r.Request.RequestUri)));
            }
            await Task.Delay(100);
        }
    }
}
