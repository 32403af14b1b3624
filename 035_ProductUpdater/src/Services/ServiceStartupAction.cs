/*
 * Runs once when the service starts: finalizes the updates the service was restarted for (phone
 * system install, hotfix, Debian upgrade: each mails its result), then installs what the
 * IOnStartupUpdater sources (TLS certificates) find out of date. Failures are logged.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ProductUpdater.Categories;
using ProductUpdater.Items;

namespace ProductUpdater.Services;

/// <summary>
/// Hosted service whose startup work runs in the background. Completion exposes that work so it can
/// be awaited.
/// </summary>
public class ServiceStartupAction : IHostedService
{
    private readonly IEnumerable<IUpdateFinalizer> _finalizers;
    private readonly IHotfixUpdateFinalizer _hotfixFinalizer;
    private readonly IDebianUpgradeService _debianUpgradeService;
    private readonly IEnumerable<IOnStartupUpdater> _startupSources;
    private readonly IUpdateService _updateService;
    private readonly ILogger<ServiceStartupAction> _log;

    public ServiceStartupAction(IEnumerable<IUpdateFinalizer> finalizers, IHotfixUpdateFinalizer hotfixFinalizer, IDebianUpgradeService debianUpgradeService,
        IEnumerable<IOnStartupUpdater> startupSources, IUpdateService updateService, ILogger<ServiceStartupAction> log)
    {
        _finalizers = finalizers;
        _hotfixFinalizer = hotfixFinalizer;
        _debianUpgradeService = debianUpgradeService;
        _startupSources = startupSources;
        _updateService = updateService;
        _log = log;
    }

    public Task Completion { get; private set; } = Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Task.Run returns at once, so host startup is not delayed. The host's token is not passed
        // in, so stopping the host does not cancel the work.
        Completion = Task.Run(() => RunAsync(CancellationToken.None), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Finalizers run one after another in registration order, and all of them finish before
        // any startup install begins.
        foreach (var finalizer in _finalizers)
            await Try(finalizer.FinalizeUpdateAsync, finalizer.GetType().Name);
        // The names are only labels for the error log.
        await Try(_hotfixFinalizer.FinalizeUpdateAsync, nameof(HotfixUpdateFinalizer));
        await Try(_debianUpgradeService.FinalizeUpdate, nameof(DebianUpgradeService));
        await Try(async () =>
        {
            // The update list covers only the IOnStartupUpdater sources. UpdateAsync is skipped
            // when nothing is out of date.
            var items = await _updateService.BuildListForUpdateAsync(cancellationToken, _startupSources.ToArray<IUpdateSource>());
            var outOfDate = items.Where(item => item.OutOfDate).ToList();
            if (outOfDate.Count != 0)
                await _updateService.UpdateAsync(outOfDate, cancellationToken);
        }, nameof(IOnStartupUpdater));
    }

    /// <summary>
    /// Each step is wrapped on its own, so one exception is logged and the next step still runs.
    /// </summary>
    private async Task Try(Func<Task> action, string name)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Startup action {Name} failed", name);
        }
    }

    /// <summary>
    /// Does not wait for Completion, so a run in progress is not stopped here.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
