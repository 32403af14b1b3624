/*
 * Controls systemd services through the systemctl command found on PATH. Start modes map to unit
 * file states: Automatic is enabled, Manual is disabled, Disabled is masked. Services come with the
 * installed package, so installing only applies the start mode of a service that is there, and
 * uninstalling stops and masks it.
 */
namespace _BRIVOLIA.ServiceManager;

internal class LinuxServiceManager : ServiceManagerBase
{
    protected override void StartService( string name ) => Run( "systemctl", "start", name );

    protected override void StopService( string name ) => Run( "systemctl", "stop", name );

    public override bool IsRunning( string serviceName ) => Show( [serviceName], "ActiveState" )[0].GetValueOrDefault( "ActiveState" ) == "active";

    public override bool ServiceExists( string name ) => Show( [name], "LoadState" )[0].GetValueOrDefault( "LoadState" ) == "loaded";

    public override void SetStartMode( string serviceName, ServiceStartMode serviceStartMode )
    {
        if ( serviceStartMode == ServiceStartMode.Disabled )
        {
            Run( "systemctl", "mask", serviceName );
            return;
        }
        Run( "systemctl", "unmask", serviceName );
        Run( "systemctl", serviceStartMode == ServiceStartMode.Automatic ? "enable" : "disable", serviceName );
    }

    public override bool InstallService( ServiceInfo service )
    {
        if ( !ServiceExists( service.Name ) )
        {
            Log( $"Service {service.Name} is not installed: on Linux it comes with the package" );
            return false;
        }
        SetStartMode( service.Name, service.Start );
        return true;
    }

    public override bool UninstallService( ServiceInfo service )
    {
        if ( !ServiceExists( service.Name ) )
            return true;
        Stop( [service.Name] );
        SetStartMode( service.Name, ServiceStartMode.Disabled );
        return !IsRunning( service.Name );
    }

    /// <summary>
    /// The asked properties of each unit, in the order of the names (systemctl show prints one
    /// block of Key=Value lines a unit, blocks parted by an empty line).
    /// </summary>
    internal Dictionary<string, string>[] Show( string[] names, string properties )
    {
        var output = Run( "systemctl", ["show", "--property=" + properties, "--", .. names] );
        return output.Replace( "\r", "" ).Split( "\n\n", StringSplitOptions.RemoveEmptyEntries )
                     .Select( block => block.Split( '\n', StringSplitOptions.RemoveEmptyEntries )
                                            .Select( line => line.Split( '=', 2 ) )
                                            .ToDictionary( x => x[0], x => x.Length > 1 ? x[1] : "" ) )
                     .ToArray();
    }
}
