/*
 * Lists the known services that systemd has loaded, asking systemctl afresh on every read, with
 * their state and main process id (-1 when not running).
 */
namespace _BRIVOLIA.ServiceManager;

internal class LinuxServiceWatcher : IServiceWatcher
{
    private readonly LinuxServiceManager _manager;

    public LinuxServiceWatcher( LinuxServiceManager manager ) => _manager = manager;

    public Service[] Services
    {
        get
        {
            var known = ServiceManagerUtils.AllServices;
            // One systemctl call covers every known service, and Zip pairs each ServiceInfo with
            // the property block at the same position, so the list rests on systemctl printing one
            // block per name in the order given.
            var units = _manager.Show( known.Select( x => x.Name ).ToArray(), "LoadState,ActiveState,MainPID" );
            return known.Zip( units )
                        .Where( x => x.Second.GetValueOrDefault( "LoadState" ) == "loaded" )
                        .Select( x =>
                        {
                            var status = ConvertStatus( x.Second.GetValueOrDefault( "ActiveState" ) );
                            // MainPID is 0 for a unit with no main process; that value, or text
                            // that does not parse, gives -1, so "MainPID=0" yields -1 and
                            // "MainPID=1234" yields 1234.
                            var pid = int.TryParse( x.Second.GetValueOrDefault( "MainPID" ), out var id ) && id > 0 ? id : -1;
                            // The id is kept only when the status is Running: a "deactivating"
                            // unit with MainPID 812 reports -1.
                            return new Service
                            {
                                ServiceName = x.First.Name,
                                DisplayName = x.First.DisplayName,
                                Status = status,
                                ProcessId = status == ServiceStatus.Running ? pid : -1
                            };
                        } )
                        .ToArray();
        }
    }

    private static ServiceStatus ConvertStatus( string activeState )
    {
        // A missing ActiveState (null) and states such as "inactive" or "failed" all fall to
        // Stopped.
        return activeState switch
        {
            "active" or "reloading" => ServiceStatus.Running,
            "activating" => ServiceStatus.StartPending,
            "deactivating" => ServiceStatus.StopPending,
            _ => ServiceStatus.Stopped
        };
    }
}
