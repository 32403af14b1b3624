/*
 * One snapshot of a watched service, as IServiceWatcher.Services returns it: ProcessId is -1 when
 * the service has no running process.
 */
namespace _BRIVOLIA.ServiceManager;

public class Service
{
    public string ServiceName { get; set; }
    public string DisplayName { get; set; }
    public ServiceStatus Status { get; set; }
    public int ProcessId { get; set; }
}
