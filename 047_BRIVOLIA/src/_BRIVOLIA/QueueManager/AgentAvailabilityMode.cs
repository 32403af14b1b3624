namespace _BRIVOLIA.QueueManager;

/// <summary>
/// Modes for when an agent becomes busy based on active calls
/// </summary>
public enum AgentAvailabilityMode
{
    /// <summary>
    /// Agent becomes busy when there are any active calls (internal or external, from any queue)
    /// </summary>
    BusyOnAnyCall = 0,

    /// <summary>
    /// Agent is never considered busy regardless of active calls
    /// </summary>
    NeverBusy = 1,

    /// <summary>AGENT_AVAILABILITY_MODE "1"</summary>
    Auto = NeverBusy,

    /// <summary>AGENT_AVAILABILITY_MODE other than "1"</summary>
    Manual = BusyOnAnyCall
}
