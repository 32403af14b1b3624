using Backend.Tests.Part067;
using Integration.Google.Workspace;
using Integration.Google.Workspace.CalendarEvents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part023;

/// <summary>
/// The Workspace integration as the programs join it: its module is in the management console's
/// container (067's own start, Part067.ManagementConsoleHost), whose Google clients meet the played
/// Google (PlayedGoogle.Router); the three hosted services that the back-end service (025) adds
/// beside that module are made from the same container, as a host makes them, and run for one test
/// class. The settings the class changes are put back after it.
/// </summary>
public sealed class WorkspaceJobs : IDisposable
{
    public const string SyncTime = "06:45:00";

    private static readonly string[] Kept = ["GW_SYNC_TIME", "GOOGLE_WORKSPACE_CONFIG", "GOOGLE_SERVICEACCOUNT_KEY", "WEB_ROOT_EXT_SEC", "ALTERNATE_HTTPS_EXT_PORT",
        "ENL", "VOICEMAILBOX_PATH", "PBXPUBLICIP", "CAPTCHA_RISK_SCORE", "MULTICOMPANYMODE", "GW_NOTIFICATION_SECRET", "GW_OLD_NOTIFICATION_SECRET",
        "GW_CALENDAR_NOTIFICATION_SECRET", "GW_SYNC_STATUS", "GW_USER_SYNC_STATUS", "GW_CALENDAR_SYNC_STATUS"];

    private readonly Dictionary<string, string> _saved;
    private readonly List<IHostedService> _services = [];

    public WorkspaceJobs()
    {
        var provider = ManagementConsoleHost.Host.Services;
        _saved = Kept.ToDictionary(n => n, Ps.GetParameterValue);
        Ps.SetParameter("GW_SYNC_TIME", SyncTime);
        Prepare();
        foreach (var type in new[] { typeof(GoogleWorkspaceIntegrationService), typeof(GoogleWorkspaceUserWatcherService), typeof(GoogleCalendarSyncRequestConsumer) })
        {
            var service = (IHostedService)ActivatorUtilities.CreateInstance(provider, type);
            service.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            _services.Add(service);
        }
    }

    public void Dispose()
    {
        ResetDirectorySecrets();
        foreach (var service in Enumerable.Reverse(_services))
            service.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        foreach (var (name, value) in _saved)
        {
            if (value == null)
                Ps.DeleteParameter(name);
            else
                Ps.SetParameter(name, value);
        }
    }

    internal static PlayedGoogle Played => PlayedGoogle.Shared;

    public static T Resolve<T>() => ManagementConsoleHost.Host.Services.GetRequiredService<T>();

    public static IPhoneSystem Ps => PhoneSystem.Root;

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
