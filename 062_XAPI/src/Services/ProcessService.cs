/*
 * Passes start, stop, restart and start-mode requests, by service name, straight to the service
 * manager, while the service list comes from the service watcher. Callers choose the names, and
 * nothing here checks them against the watched list.
 */
using System.Collections.Generic;
using System.Linq;

using _BRIVOLIA.ServiceManager;

namespace XAPI.Services;

public class ProcessService
{
    private readonly IServiceManager _serviceManager;
    private readonly IServiceWatcher _serviceWatcher;

    public ProcessService(IServiceManager serviceManager, IServiceWatcher serviceWatcher) {
        _serviceManager = serviceManager;
        _serviceWatcher = serviceWatcher;
    }

    public Service[] Services
    {
        get
        {
            var isHotelModuleEnabled = ServiceManagerUtils.IsHotelModuleEnabled();
            // The hotel service is hidden unless the hotel module is enabled, and this check runs
            // again on every read.
            return _serviceWatcher.Services.Where(x => isHotelModuleEnabled || x.ServiceName != ServiceInfo.Hotel.Name).ToArray();
        }
    }

    public void StartServices(IEnumerable<string> serviceNames) {
        _serviceManager.Start(serviceNames);
    }

    public void StopServices(IEnumerable<string> serviceNames) {
        _serviceManager.Stop(serviceNames);
    }

    public void RestartServices(IEnumerable<string> serviceNames) {
        _serviceManager.Restart(serviceNames);
    }

    /// <summary>
    /// Each name gets its start mode set by a separate call, so if one call throws, the names
    /// before it keep their new mode.
    /// </summary>
    public void EnableServices(IEnumerable<string> serviceNames) {
        foreach (var serviceName in serviceNames) {
            _serviceManager.SetStartMode(serviceName, ServiceStartMode.Auto);
        }
    }

    public void DisableServices(IEnumerable<string> serviceNames) {
        foreach (var serviceName in serviceNames) {
            _serviceManager.SetStartMode(serviceName, ServiceStartMode.Disabled);
        }
    }

    public void RestartAll() {
        // Takes names from the watcher directly, so the hotel service is restarted even when
        // Services would hide it.
        RestartServices(_serviceWatcher.Services.Select(x => x.ServiceName));
    }
}
