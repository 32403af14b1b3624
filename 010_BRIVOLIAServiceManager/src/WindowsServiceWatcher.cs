/*
 * Builds a fixed list of the known services installed on this Windows machine and, on each read of
 * Services, refreshes their controllers and returns new Service snapshots. The list is taken once
 * in the constructor, so a known service installed later is not shown until a new watcher is
 * built. Reads and refreshes lock the shared array, and Dispose releases the controllers it holds.
 */
using System.ServiceProcess;

namespace _BRIVOLIA.ServiceManager;

/// <summary>
/// ServiceWatcher implementation for Windows services
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform( "windows" )]
internal class WindowsServiceWatcher : IServiceWatcher, IDisposable
{
    private readonly ServiceDescription[] _services;

    /// <summary>
    /// Collect data about installed BRIVOLIA services
    /// </summary>
    public WindowsServiceWatcher()
    {
        // Known names become dictionary keys, so a duplicate name in AllServices makes
        // ToDictionary throw and construction fails.
        var knownServices = ServiceManagerUtils.AllServices.ToDictionary( x => x.Name );
        // Keeps only installed services with a known name, and pairs each controller with the
        // known display name.
        _services = ServiceController.GetServices()
                                     .Where( x => knownServices.ContainsKey( x.ServiceName ) )
                                     .Select( x => new ServiceDescription( x, knownServices[x.ServiceName].DisplayName ) )
                                     .ToArray();
    }

    public Service[] Services
    {
        get
        {
            lock ( _services )
            {
                // Refresh takes the same lock again, which is allowed on the same thread; without
                // it each controller would report the status it cached at its last refresh.
                Refresh();
                return _services.Select( x => new Service
                {
                    ServiceName = x.Controller.ServiceName,
                    DisplayName = x.DisplayName,
                    Status = ConvertStatus( x.Controller.Status ),
                    ProcessId = x.Controller.Status == ServiceControllerStatus.Running ? x.Controller.GetServiceProcessId() : -1
                } ).ToArray();
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        foreach ( var service in _services )
            service.Controller.Dispose();
    }

    private void Refresh()
    {
        lock ( _services )
            foreach ( var service in _services )
                service.Controller.Refresh();
    }

    private record ServiceDescription( ServiceController Controller, string DisplayName );
    private static ServiceStatus ConvertStatus( ServiceControllerStatus status )
    {
        return status switch
        {
            ServiceControllerStatus.ContinuePending => ServiceStatus.ContinuePending,
            ServiceControllerStatus.Paused => ServiceStatus.Paused,
            ServiceControllerStatus.PausePending => ServiceStatus.PausePending,
            ServiceControllerStatus.Running => ServiceStatus.Running,
            ServiceControllerStatus.StartPending => ServiceStatus.StartPending,
            ServiceControllerStatus.Stopped => ServiceStatus.Stopped,
            ServiceControllerStatus.StopPending => ServiceStatus.StopPending,
            _ => ServiceStatus.Stopped
        };
    }
}
