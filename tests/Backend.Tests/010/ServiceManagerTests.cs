/*
 * Builds an Autofac container from ServiceManagerModule and drives IServiceManager and
 * IServiceWatcher against a systemctl stub in PATH. Each test first calls Systemctl.FreshState to
 * get a new state folder with the named units installed. The journal file that the stub writes is
 * then compared with the expected order of stop and start commands.
 */
using _BRIVOLIA.ServiceManager;
using _BRIVOLIA.ServiceManager.Autofac;
using Autofac;
using Xunit;

namespace Backend.Tests.Part010;

/// <summary>Service control and watching through the module, on the systemctl stand-in.</summary>
public class ServiceManagerTests
{
    /// <summary>
    /// Each test builds and disposes its own container, so resolved services carry no state from
    /// one test to the next.
    /// </summary>
    private static IContainer Build()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<ServiceManagerModule>();
        return builder.Build();
    }

    [Fact]
    public void Restart_stops_in_reverse_order_then_starts_in_order()
    {
        var dir = Systemctl.FreshState("a", "b", "c");
        using var container = Build();
        var manager = container.Resolve<IServiceManager>();

        Assert.True(manager.Restart(["a", "b", "c"]));

        // Restart stops c, b, a in reverse order, then starts a, b, c in the given order.
        Assert.Equal(["stop c", "stop b", "stop a", "start a", "start b", "start c"], Systemctl.Journal(dir));
        Assert.True(manager.IsRunning("b"));
    }

    [Fact]
    public void A_service_that_fails_is_logged_and_left_out()
    {
        Systemctl.FreshState("a");
        using var container = Build();
        var manager = container.Resolve<IServiceManager>();
        var log = new List<string>();
        manager.SetLogger(log.Add);

        // Start returns the names it started: "missing" is skipped, and "a" still starts.
        Assert.Equal(["a"], manager.Start(["missing", "a"]));
        // For this list Restart reports false, because "missing" fails even though "a" exists.
        Assert.False(manager.Restart(["a", "missing"]));
        Assert.Contains(log, x => x.Contains("missing") && x.Contains("not found"));
        Assert.False(manager.ServiceExists("missing"));
    }

    [Fact]
    public void Disabled_start_mode_keeps_a_service_from_starting_until_set_automatic()
    {
        Systemctl.FreshState("a");
        using var container = Build();
        var manager = container.Resolve<IServiceManager>();

        // Disabled makes Start return an empty list for "a"; setting Automatic lets it start.
        manager.SetStartMode("a", ServiceStartMode.Disabled);
        Assert.Empty(manager.Start(["a"]));

        manager.SetStartMode("a", ServiceStartMode.Automatic);
        Assert.Equal(["a"], manager.Start(["a"]));
    }

    [Fact]
    public void Watcher_lists_the_installed_known_services_with_their_state()
    {
        // "unknown" is installed but is not a known service, so the watcher leaves it out.
        Systemctl.FreshState(ServiceInfo.CfgService.Name, ServiceInfo.Nginx.Name, "unknown");
        using var container = Build();
        container.Resolve<IServiceManager>().Start([ServiceInfo.CfgService.Name]);

        var services = container.Resolve<IServiceWatcher>().Services;

        // Nginx comes before CfgService, unlike the order they were installed in; only CfgService
        // was started, so only it is Running.
        Assert.Equal([ServiceInfo.Nginx.Name, ServiceInfo.CfgService.Name], services.Select(x => x.ServiceName));
        Assert.Equal([ServiceStatus.Stopped, ServiceStatus.Running], services.Select(x => x.Status));
        Assert.Equal(ServiceInfo.Nginx.DisplayName, services[0].DisplayName);
    }
}
