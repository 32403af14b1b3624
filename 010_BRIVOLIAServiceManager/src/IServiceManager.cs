/*
 * Describes the operations callers use to control services: starting, stopping and restarting
 * batches by name, checking state, setting the start mode, and installing or uninstalling from a
 * ServiceInfo. The container supplies a Linux or Windows implementation as a single shared
 * instance. Logging goes through the delegate passed to SetLogger, and BinFolder names the folder
 * whose executables are run.
 */
namespace _BRIVOLIA.ServiceManager;

/// <summary>
/// Service management, start/stop/install
/// </summary>
public interface IServiceManager
{
    /// <summary>
    /// Start services with the given names
    /// </summary>
    /// <param name="serviceNames"></param>
    /// <remarks>Services will be started in the given order</remarks>
    IEnumerable<string> Start( IEnumerable<string> serviceNames );

    /// <summary>
    /// Stop services with the given names
    /// </summary>
    /// <param name="serviceNames"></param>
    /// <remarks>Services will be stopped in the reversed order</remarks>
    IEnumerable<string> Stop( IEnumerable<string> serviceNames );

    /// <summary>
    /// Restart Services with the given names
    /// </summary>
    /// <param name="serviceNames"></param>
    bool Restart( IEnumerable<string> serviceNames );

    /// <summary>
    /// Check whether given service is running or not
    /// </summary>
    bool IsRunning( string serviceName );

    /// <summary>
    /// Set start type for the given service
    /// </summary>
    /// <param name="serviceName">Service name</param>
    /// <param name="serviceStartMode">Start mode (automatic, manual, disabled)</param>
    void SetStartMode( string serviceName, ServiceStartMode serviceStartMode );

    /// <summary>
    /// Set the logging method
    /// </summary>
    /// <param name="logMtd">logging method</param>
    void SetLogger( Action<string> logMtd );

    /// <summary>
    /// Takes a plain service name, like IsRunning, while install and uninstall take a ServiceInfo.
    /// </summary>
    bool ServiceExists( string name );

    /// <summary>
    /// Install service
    /// </summary>
    /// <param name="service"></param>
    /// <returns>true if the service is installed</returns>
    bool InstallService( ServiceInfo service );

    /// <summary>
    /// Uninstall service
    /// </summary>
    /// <param name="service">Service to uninstall</param>
    /// <returns>true if the service is uninstalled successfully</returns>
    bool UninstallService( ServiceInfo service );

    /// <summary>
    /// Get or set the bin folder containing executables to run
    /// </summary>
    string BinFolder { get; set; }

    /// <summary>
    /// Takes a process file and an argument string and returns an int; what the int means is left
    /// to each implementation.
    /// </summary>
    int StartProcess( string prcFile, string args );
}
