/*
 * A script instance handling one call: started by the call, readable execution mode.
 */
namespace CallFlow;

public interface ICallHandler
{
    ScriptExecutionMode ExecutionMode { get; }

    void Start();
}
