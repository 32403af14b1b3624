/*
 * The states of a call-flow script on its call: working on it, kept in standby under a called
 * flow, suspended, running, or finished.
 */
namespace CallFlow;

public enum ScriptExecutionMode
{
    Normal,
    Work,
    Standby,
    Suspended,
    Running,
    Finished,
}
