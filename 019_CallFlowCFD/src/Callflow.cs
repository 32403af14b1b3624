/*
 * Declares the parameterless expression delegates that steps call to compute values at run time.
 * It also declares interfaces for posting call events to a flow and for processing them, plus the
 * results a step returns.
 */
namespace CallFlow.CFD
{
    public delegate string StringExpressionHandler();
    public delegate object ObjectExpressionHandler();
    public delegate int IntegerExpressionHandler();
    public delegate bool BooleanExpressionHandler();

    public interface ICallflow
    {
        void PostStartEvent();
        void PostDTMFReceivedEvent(char digit);
        void PostPromptPlayedEvent();
        void PostTransferFailedEvent();
        void PostMakeCallResultEvent(bool result);
        void PostCallTerminatedEvent();
        void PostTimeoutEvent(object state);
    }

    public interface ICallflowProcessor
    {
        Task ProcessStart();
        Task ProcessDTMFReceived(char digit);
        Task ProcessPromptPlayed();
        Task ProcessTransferFailed();
        Task ProcessMakeCallResult(bool result);
        Task ProcessCallTerminated();
        Task ProcessTimeout(object state);
    };

    /// <summary>
    /// Returned by each step's start and event handlers; both web steps always return
    /// MoveToNextComponent.
    /// </summary>
    public enum EventResults {
        MoveToNextComponent,
        Wait,
        Exit
    }
}
