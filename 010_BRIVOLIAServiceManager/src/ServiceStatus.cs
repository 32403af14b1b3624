/*
 * Service states, numbered from 1 in the same order as ServiceControllerStatus.
 */
namespace _BRIVOLIA.ServiceManager;

/// <summary>
/// Represents the current state of a service.
/// </summary>
public enum ServiceStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}
