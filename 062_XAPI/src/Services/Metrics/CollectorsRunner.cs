/*
 * Takes a short diagnostics snapshot from each running telephony service and returns the temporary
 * file path for each service that succeeded. Run lets only one collection run at a time. It starts
 * one EventStreamCollector task per matching running service, plus one task that scrapes an HTTP
 * metrics endpoint. All tasks write into a shared ConcurrentDictionary keyed by service name. A
 * service whose capture fails is logged and left out of the result, so callers get a partial map
 * rather than an exception.
 */
using _BRIVOLIA.ServiceManager;
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace XAPI.Services.Metrics;

public sealed class CollectorsRunner(IServiceWatcher serviceWatcher, IHttpClientFactory httpClientFactory)
{
    /// <summary>
    /// Static, so collection runs stay one at a time across every CollectorsRunner instance and not
    /// just within one.
    /// </summary>
    private readonly static SemaphoreSlim semaphoreSlim = new(1, 1);
    /// <summary>
    /// Services that are reached through an EventPipe session on their process; only these names
    /// are matched against the service watcher.
    /// </summary>
    private readonly IReadOnlyList<string> eventPipeStreams = new[] { "veldeRia01", "BRIVOLIAGatewayService", "torreLin01", "BRIVOLIAHotelModule01", "BRIVOLIAQueueManager01" };

    public IEnumerable<string> AvailableServices
    {
        get
        {
            // Adds the one service that is collected over HTTP by GetOpenTelemetryAsync rather
            // than through EventPipe.
            return this.eventPipeStreams.Concat(new[] { "BRIVOLIAPhoneSystemMC01" });

        }
    }
    public async Task<TemporaryDumpPaths> Run(ILogger logger)
    {
        await semaphoreSlim.WaitAsync();
        ConcurrentDictionary<string, string> pathsToDumps = new();
        // Each EventPipe capture lasts this long, and the captures run in parallel, so a run takes
        // about two seconds plus startup.
        var duration = TimeSpan.FromSeconds(2);
        string pathToFolder = Path.GetTempPath();
        try
        {
            var tasks = new List<Task>();
            // Services that are stopped or not in the EventPipe list are skipped silently and get
            // no entry in the result.
            foreach (var x in serviceWatcher.Services.Where(x => eventPipeStreams.Contains(x.ServiceName)).Where(x => x.Status == ServiceStatus.Running))
            {
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var pathToDump = Path.Combine(pathToFolder, Path.GetRandomFileName());
                        var collector = new EventStreamCollector(x.ProcessId);
                        await collector.Collect(duration, pathToDump);
                        // The path is recorded only after Collect completes, so a failed capture
                        // leaves no entry for its service.
                        pathsToDumps.TryAdd(x.ServiceName, pathToDump);
                    }
                    catch (Exception e)
                    {
                        logger.LogWarning(e, "Error encountered while taking dump, `{ServiceName}`", x.ServiceName);
                    }
                }));
            }
            // The HTTP scrape runs alongside the EventPipe captures and writes into the same
            // dictionary.
            tasks.Add(Task.Run(() => GetOpenTelemetryAsync(logger, pathsToDumps, pathToFolder)));
            await Task.WhenAll(tasks);
        }
        catch (Exception e)
        {
            // Failures of single services are already caught inside their tasks, so this catch
            // only sees errors from the setup or from WhenAll.
            logger.LogError(e, "Error encountered while running collection dumps");
        }
        semaphoreSlim.Release();
        // May be empty if no service was running and the metrics endpoint did not answer.
        return new TemporaryDumpPaths { PathByServiceName = pathsToDumps };
    }

    private async Task GetOpenTelemetryAsync(ILogger logger, ConcurrentDictionary<string, string> pathsToDumps, string pathToFolder)
    {
        try
        {
            using var client = httpClientFactory.CreateClient("metrics");
            // Only a success status writes a file; any other status leaves this service out
            // without logging.
            var response = await client.GetAsync("http://127.0.0.1:5004/metrics");
            if (response.IsSuccessStatusCode)
            {
                var pathToDump = Path.Combine(pathToFolder, Path.GetRandomFileName());
                using var fileStream = new FileStream(pathToDump, FileMode.Create);
                await response.Content.CopyToAsync(fileStream);
                pathsToDumps.TryAdd("BRIVOLIAPhoneSystemMC01", pathToDump);
            }
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Error encountered while taking dump, `BRIVOLIAPhoneSystemMC01`");
        }
    }
}

/// <summary>
/// Configures one EventPipe session for a single process id: a counters provider for each default
/// name, plus a System.Diagnostics.Metrics provider that listens to meters with those same names.
/// </summary>
internal sealed class EventStreamCollector
{
    private static readonly List<string> defaultProviderNames;
    private readonly int processId;
    private readonly List<EventPipeProvider> providers = new();

    static EventStreamCollector()
    {
        const int Capacity = 3;
        var list = new List<string>(Capacity);
        // SetCount sizes the list so AsSpan can write the three names in place; reading or writing
        // past Capacity would throw.
        CollectionsMarshal.SetCount(list, Capacity);
        var span = CollectionsMarshal.AsSpan(list);

        int index = 0;
        span[index] = "MyPhone";
        index++;
        span[index] = "System.Runtime";
        index++;
        span[index] = "Npgsql";
        defaultProviderNames = list;
    }

    public EventStreamCollector(int processId)
    {
        this.processId = processId;

        foreach (var providerName in defaultProviderNames)
        {
            providers.Add(new EventPipeProvider(providerName, System.Diagnostics.Tracing.EventLevel.Informational,
                0, new Dictionary<string, string>() { { "EventCounterIntervalSec", "1" } }));
        }

        // With the default names this gives "MyPhone,System.Runtime,Npgsql", the meter list passed
        // in the Metrics argument below.
        var metrics = string.Join(',', providers.Select(p => p.Name));

        var metricsProvider = new EventPipeProvider(
            "System.Diagnostics.Metrics",
            System.Diagnostics.Tracing.EventLevel.Informational,
            2,
            new Dictionary<string, string>
            {
                { "SessionId", Guid.NewGuid().ToString() },
                { "Metrics", metrics },
                { "RefreshInterval", "1" },
                { "MaxTimeSeries", "1000" },
                { "MaxHistograms", "10" },
                { "ClientId", Guid.NewGuid().ToString() }
            });

        providers.Add(metricsProvider);
    }

    public async Task Collect(TimeSpan duration, string pathToDump)
    {
        using var outStream = new FileStream(pathToDump, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        var diagnosticsClient = new DiagnosticsClient(this.processId);
        // The false argument turns off rundown events, and 256 is the circular buffer size in
        // megabytes for the session.
        using var session = diagnosticsClient.StartEventPipeSession(providers, false, 256);
        // The token cancels the copy once the duration has passed, which ends the capture.
        using var cts = new CancellationTokenSource(duration);
        try
        {
            await session.EventStream.CopyToAsync(outStream, cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
