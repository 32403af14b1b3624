/*
 * What the Linux and Windows service managers share: starting names one by one in the given order,
 * stopping them in the reverse order, restarting as a stop followed by a start, the logger, the bin
 * folder and starting a process from it. A name that fails to start or stop is logged and left out
 * of the returned names; the other names still go on.
 */
using System.Diagnostics;

namespace _BRIVOLIA.ServiceManager;

internal abstract class ServiceManagerBase : IServiceManager
{
    private Action<string> _log = _ => { };

    public string BinFolder { get; set; } = AppContext.BaseDirectory;

    public void SetLogger( Action<string> logMtd ) => _log = logMtd ?? ( _ => { } );

    protected void Log( string message ) => _log( message );

    public IEnumerable<string> Start( IEnumerable<string> serviceNames ) => Apply( serviceNames, "start", "started", StartService );

    public IEnumerable<string> Stop( IEnumerable<string> serviceNames ) => Apply( serviceNames.Reverse(), "stop", "stopped", StopService );

    public bool Restart( IEnumerable<string> serviceNames )
    {
        var names = serviceNames.ToArray();
        var stopped = Stop( names ).Count();
        var started = Start( names ).Count();
        return stopped == names.Length && started == names.Length;
    }

    private List<string> Apply( IEnumerable<string> serviceNames, string verb, string done, Action<string> action )
    {
        var names = new List<string>();
        foreach ( var name in serviceNames )
        {
            try
            {
                action( name );
                names.Add( name );
                Log( $"Service {name} {done}" );
            }
            catch ( Exception ex )
            {
                Log( $"Cannot {verb} service {name}: {ex.Message}" );
            }
        }
        return names;
    }

    /// <summary>
    /// Starts the file (relative to BinFolder) without waiting and returns its process id.
    /// </summary>
    public int StartProcess( string prcFile, string args )
    {
        var file = Path.Combine( BinFolder, prcFile );
        Log( $"Starting {file} {args}" );
        using var process = Process.Start( new ProcessStartInfo( file, args ) { UseShellExecute = false } );
        return process.Id;
    }

    /// <summary>
    /// Runs a command to its end; a non-zero exit code throws with what the command wrote.
    /// </summary>
    protected static string Run( string file, params string[] args )
    {
        var info = new ProcessStartInfo( file ) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach ( var arg in args )
            info.ArgumentList.Add( arg );
        using var process = Process.Start( info );
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if ( process.ExitCode != 0 )
            throw new InvalidOperationException( $"{file} {string.Join( " ", args )}: exit code {process.ExitCode}: {( error.Result + output ).Trim()}" );
        return output;
    }

    protected abstract void StartService( string name );
    protected abstract void StopService( string name );
    public abstract bool IsRunning( string serviceName );
    public abstract bool ServiceExists( string name );
    public abstract void SetStartMode( string serviceName, ServiceStartMode serviceStartMode );
    public abstract bool InstallService( ServiceInfo service );
    public abstract bool UninstallService( ServiceInfo service );
}
