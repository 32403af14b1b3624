/*
 * The states of a call-flow script on its call: working on it (a new script starts so), kept in
 * standby under a called flow or once its call ended, or suspended. The flows of 022 name them
 * as other revisions did: Normal and Running are Work, Finished is Standby.
 */
namespace CallFlow;

public enum ScriptExecutionMode
{
    Work,
    Standby,
    Suspended,
    Normal = Work,
    Running = Work,
    Finished = Standby,
}
