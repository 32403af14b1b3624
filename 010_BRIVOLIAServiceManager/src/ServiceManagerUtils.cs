/*
 * Service groups of the phone system and the batch operations on them. AllServices is in start
 * order (database and web server, then the configuration server, then the services that depend on
 * it), so stopping a group stops it in the reverse order. The batch operations only touch the
 * services that are installed.
 */
using GenericUtilsNet;

namespace _BRIVOLIA.ServiceManager;

public static class ServiceManagerUtils
{
    public static readonly ServiceInfo[] AllServices =
    [
        ServiceInfo.Database, ServiceInfo.Nginx, ServiceInfo.CfgService, ServiceInfo.CallManager, ServiceInfo.MediaServer,
        ServiceInfo.Gateway, ServiceInfo.QueueManager, ServiceInfo.CallFlow, ServiceInfo.Maintenance, ServiceInfo.Hotel,
        ServiceInfo.ManagementConsole, ServiceInfo.ServerWatcher
    ];

    /// <summary>
    /// The services that come after the configuration server and need it.
    /// </summary>
    private static IEnumerable<ServiceInfo> CfgDependentServices => AllServices.SkipWhile( x => x != ServiceInfo.CfgService ).Skip( 1 );

    /// <summary>
    /// The services of the phone system instance: all but the database and the web server, which
    /// the machine shares.
    /// </summary>
    public static IEnumerable<string> InstanceServices() =>
        AllServices.Where( x => x != ServiceInfo.Database && x != ServiceInfo.Nginx ).Select( x => x.Name ).ToArray();

    public static bool StartDatabase( this IServiceManager serviceManager ) =>
        serviceManager.Start( [ServiceInfo.Database.Name] ).Contains( ServiceInfo.Database.Name );

    /// <summary>
    /// Stops every installed service and returns the names that did not stop.
    /// </summary>
    public static IEnumerable<string> StopAllServices( IServiceManager serviceManager )
    {
        var names = Installed( serviceManager, AllServices );
        return names.Except( serviceManager.Stop( names ) ).ToArray();
    }

    /// <summary>
    /// Starts the installed services that start automatically and returns the names started;
    /// the configuration server is left out when the caller has started it already.
    /// </summary>
    public static IEnumerable<string> StartAllServices( IServiceManager serviceManager, bool cfgServiceStarted ) =>
        serviceManager.Start( Installed( serviceManager, AllServices.Where( x => x.Start == ServiceStartMode.Automatic
                                                                              && !( cfgServiceStarted && x == ServiceInfo.CfgService ) ) ) );

    /// <summary>
    /// Installs the known services that are missing and returns their names.
    /// </summary>
    public static string UpdateServices( IServiceManager serviceManager ) =>
        string.Join( ", ", AllServices.Where( x => x.FileName != null && !serviceManager.ServiceExists( x.Name ) && serviceManager.InstallService( x ) )
                                      .Select( x => x.Name ) );

    /// <summary>
    /// Stops the services that depend on the configuration server, and the server itself after
    /// them when asked; returns the names stopped.
    /// </summary>
    public static IEnumerable<string> StopCfgDependentServices( IServiceManager serviceManager, bool includeCfgService ) =>
        serviceManager.Stop( Installed( serviceManager, ( includeCfgService ? [ServiceInfo.CfgService] : Array.Empty<ServiceInfo>() ).Concat( CfgDependentServices ) ) );

    /// <summary>
    /// Starts the configuration server (unless dontStartSvc) and then the services that depend on
    /// it. On a passive failover node the call manager and the media server stay stopped: they
    /// start when the node switches to active. Returns the names started.
    /// </summary>
    public static IEnumerable<string> StartCfgDependentServices( IServiceManager serviceManager, bool dontStartSvc, bool failoverMode ) =>
        serviceManager.Start( Installed( serviceManager, ( dontStartSvc ? Array.Empty<ServiceInfo>() : [ServiceInfo.CfgService] )
            .Concat( CfgDependentServices.Where( x => x.Start == ServiceStartMode.Automatic
                                                      && !( failoverMode && ( x == ServiceInfo.CallManager || x == ServiceInfo.MediaServer ) ) ) ) ) );

    /// <summary>
    /// Brings up the services that depend on the running configuration server.
    /// </summary>
    public static IEnumerable<string> SwitchToActive( this IServiceManager serviceManager ) =>
        StartCfgDependentServices( serviceManager, true, false );

    public static bool IsManagementConsoleRequiresService( string serviceName ) =>
        serviceName == ServiceInfo.Database.Name || serviceName == ServiceInfo.CfgService.Name || serviceName == ServiceInfo.ManagementConsole.Name;

    public static bool IsNginxService( string serviceName ) => serviceName == ServiceInfo.Nginx.Name;

    /// <summary>
    /// The hotel module is on while its settings file exists in the instance data.
    /// </summary>
    public static bool IsHotelModuleEnabled() =>
        File.Exists( Path.Combine( PathUtils.GetAppDataInstancePath(), "Data", "HotelModule", "HotelModule.json" ) );

    /// <summary>
    /// Restarts the services from a separate RestartSrv process in the given folder, so that a
    /// caller that runs in one of these services is not stopped halfway.
    /// </summary>
    public static void RestartWindowsServices( string exePath, IEnumerable<string> serviceNames )
    {
        var serviceManager = ServiceManagerFactory.CreateServiceManager();
        serviceManager.BinFolder = exePath;
        serviceManager.StartProcess( "RestartSrv.exe", string.Join( " ", serviceNames.Select( x => $"\"{x}\"" ) ) );
    }

    private static string[] Installed( IServiceManager serviceManager, IEnumerable<ServiceInfo> services ) =>
        services.Select( x => x.Name ).Where( serviceManager.ServiceExists ).ToArray();
}
