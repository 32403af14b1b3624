/*
 * Controls Windows services through ServiceController, waiting up to two minutes for each start or
 * stop; start modes, installing and uninstalling go through sc.exe.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace _BRIVOLIA.ServiceManager;

[SupportedOSPlatform( "windows" )]
internal class WindowsServiceManager : ServiceManagerBase
{
    /// <summary>
    /// WaitForStatus throws when the status is not reached in this time, and the Apply loop of the
    /// base class catches and logs it, leaving the name out of its result.
    /// </summary>
    private static readonly TimeSpan WaitTime = TimeSpan.FromMinutes( 2 );

    protected override void StartService( string name )
    {
        using var controller = new ServiceController( name );
        // A service that is already running returns without waiting; a stopped one gets Start, and
        // any other state, such as StartPending, is only waited on.
        if ( controller.Status == ServiceControllerStatus.Running )
            return;
        if ( controller.Status == ServiceControllerStatus.Stopped )
            controller.Start();
        controller.WaitForStatus( ServiceControllerStatus.Running, WaitTime );
    }

    protected override void StopService( string name )
    {
        using var controller = new ServiceController( name );
        if ( controller.Status == ServiceControllerStatus.Stopped )
            return;
        // A stop already under way is only waited on; Running, Paused or StartPending services get
        // Stop first.
        if ( controller.Status != ServiceControllerStatus.StopPending )
            controller.Stop();
        controller.WaitForStatus( ServiceControllerStatus.Stopped, WaitTime );
    }

    /// <summary>
    /// Find gives null for an unknown name, so its status compares unequal to Running and the
    /// answer is false.
    /// </summary>
    public override bool IsRunning( string serviceName ) => Find( serviceName )?.Status == ServiceControllerStatus.Running;

    public override bool ServiceExists( string name ) => Find( name ) != null;

    public override void SetStartMode( string serviceName, ServiceStartMode serviceStartMode ) =>
        Run( "sc.exe", "config", serviceName, "start=", ScStartMode( serviceStartMode ) );

    public override bool InstallService( ServiceInfo service )
    {
        if ( service.FileName == null )
        {
            Log( $"Service {service.Name} is registered by its own installer" );
            return false;
        }
        // The bin path is quoted so that spaces in BinFolder keep it one path; each "key=" and its
        // value go to sc.exe as separate arguments.
        Run( "sc.exe", "create", service.Name, "binPath=", $"\"{Path.Combine( BinFolder, service.FileName )}\"",
             "DisplayName=", service.DisplayName, "start=", ScStartMode( service.Start ) );
        Run( "sc.exe", "description", service.Name, service.Description );
        // A failing sc.exe call throws from Run before this point, so this check only confirms
        // that the service is now listed.
        return ServiceExists( service.Name );
    }

    public override bool UninstallService( ServiceInfo service )
    {
        if ( !ServiceExists( service.Name ) )
            return true;
        // Stop logs a failure instead of throwing, so the delete is attempted even when the
        // service did not stop.
        Stop( [service.Name] );
        Run( "sc.exe", "delete", service.Name );
        return !ServiceExists( service.Name );
    }

    /// <summary>
    /// Names match case-insensitively, so "NGINX" finds the "nginx" service; every call enumerates
    /// all services afresh.
    /// </summary>
    private static ServiceController Find( string name ) =>
        ServiceController.GetServices().FirstOrDefault( x => string.Equals( x.ServiceName, name, StringComparison.OrdinalIgnoreCase ) );

    /// <summary>
    /// Manual maps to "demand"; Disabled and any other value map to "disabled".
    /// </summary>
    private static string ScStartMode( ServiceStartMode mode ) => mode switch
    {
        ServiceStartMode.Automatic => "auto",
        ServiceStartMode.Manual => "demand",
        _ => "disabled"
    };
}
