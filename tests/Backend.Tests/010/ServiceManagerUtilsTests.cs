/*
 * Exercises ServiceManagerUtils' batch helpers against the systemctl stub, using a manager from
 * ServiceManagerFactory. The checks cover the stop order of all installed services, and which
 * config-dependent services are started or stopped depending on the flags. They also cover the
 * hotel module switch, which depends only on whether its settings file exists.
 */
using _BRIVOLIA.ServiceManager;
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part010;

/// <summary>The service groups and batch operations the updater, setup, backup and API call.</summary>
public class ServiceManagerUtilsTests
{
    [Fact]
    public void StopAllServices_stops_the_installed_ones_last_started_first()
    {
        var dir = Systemctl.FreshState(ServiceInfo.Database.Name, ServiceInfo.CfgService.Name, ServiceInfo.Hotel.Name);

        // Returns an empty list for this run; the journal shows what was actually stopped.
        Assert.Empty(ServiceManagerUtils.StopAllServices(ServiceManagerFactory.CreateServiceManager()));

        // Database, CfgService and Hotel are installed, and are stopped as Hotel, CfgService,
        // Database.
        Assert.Equal([$"stop {ServiceInfo.Hotel.Name}", $"stop {ServiceInfo.CfgService.Name}", $"stop {ServiceInfo.Database.Name}"],
            Systemctl.Journal(dir));
    }

    [Fact]
    public void Cfg_dependent_services_leave_out_the_cfg_server_on_request_and_call_handling_on_a_passive_node()
    {
        Systemctl.FreshState(ServiceInfo.Database.Name, ServiceInfo.CfgService.Name, ServiceInfo.CallManager.Name,
            ServiceInfo.MediaServer.Name, ServiceInfo.Maintenance.Name);
        var manager = ServiceManagerFactory.CreateServiceManager();

        // With both flags true, the cfg server and call handling are left out, so only Maintenance
        // starts; Database starts in neither call.
        Assert.Equal([ServiceInfo.Maintenance.Name], ServiceManagerUtils.StartCfgDependentServices(manager, true, true));
        Assert.Equal([ServiceInfo.CfgService.Name, ServiceInfo.CallManager.Name, ServiceInfo.MediaServer.Name, ServiceInfo.Maintenance.Name],
            ServiceManagerUtils.StartCfgDependentServices(manager, false, false));
        // Stopping with false stops Maintenance, MediaServer and CallManager in reverse order, and
        // leaves CfgService running.
        Assert.Equal([ServiceInfo.Maintenance.Name, ServiceInfo.MediaServer.Name, ServiceInfo.CallManager.Name],
            ServiceManagerUtils.StopCfgDependentServices(manager, false));
        Assert.True(manager.IsRunning(ServiceInfo.CfgService.Name));
        Assert.False(manager.IsRunning(ServiceInfo.Database.Name));
    }

    [Fact]
    public void Hotel_module_is_enabled_while_its_settings_file_exists()
    {
        var folder = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "HotelModule");
        Directory.CreateDirectory(folder);
        File.Delete(Path.Combine(folder, "HotelModule.json"));
        Assert.False(ServiceManagerUtils.IsHotelModuleEnabled());

        File.WriteAllText(Path.Combine(folder, "HotelModule.json"), "{}");
        Assert.True(ServiceManagerUtils.IsHotelModuleEnabled());
        // Deleted again so other tests see the module disabled.
        File.Delete(Path.Combine(folder, "HotelModule.json"));
    }
}
