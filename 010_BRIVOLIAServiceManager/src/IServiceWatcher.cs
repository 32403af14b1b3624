namespace _BRIVOLIA.ServiceManager;

/// <summary>
/// Allows to monitor all services
/// </summary>
public interface IServiceWatcher
{
    /// <summary>
    /// Services installed with BRIVOLIA
    /// </summary>
    Service[] Services { get; }
}
