/*
 * Declares an interface for setting a handler's script execution mode.
 */
namespace CallFlow;

public interface ICallHandlerEx
{
    ScriptExecutionMode ExecutionMode { set; }
}
