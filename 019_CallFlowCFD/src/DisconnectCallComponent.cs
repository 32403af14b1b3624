/*
 * Disconnects the call as a step: the call's leg is dropped, and the flow goes on with the next
 * step (the termination that follows reaches the flow as a call-terminated event). A dialer has no
 * call to drop.
 */
namespace CallFlow.CFD;

public class DisconnectCallComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// The variable map is not used; the step only acts on myCall.
    /// </summary>
    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        logFormatter.Trace("Disconnecting the call");
        // The step returns as soon as Drop is called, without waiting for the leg to end.
        myCall.Drop();
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Not async, so the exception is thrown directly from Start instead of being returned as a
    /// faulted task.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
    {
        throw new InvalidOperationException("DisconnectCallComponent can't be executed by a dialer.");
    }

    /// <summary>
    /// Only the overload that receives a call's timer, prompt and wav managers drops the call.
    /// </summary>
    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    /// <summary>
    /// After Drop, the call-terminated event is processed here and the flow moves on to the next
    /// step.
    /// </summary>
    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
