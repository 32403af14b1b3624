/*
 * Ends the call flow as a step: its start, and any event that reaches it, answer Exit, upon which
 * the user component disconnects the call (a dialer's flow just ends).
 */
namespace CallFlow.CFD;

/// <summary>
/// Every handler here returns Exit, so the flow ends no matter what reaches this step.
/// </summary>
public class ExitComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// The variable map is not used; the result does not depend on any flow state.
    /// </summary>
    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        logFormatter.Trace("Exiting the call flow");
        return EventResults.Exit;
    }

    /// <summary>
    /// Both Start overloads answer Exit, so dialer flows end here the same way call flows do.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// Even a digit or other event delivered to this step ends the flow instead of moving on.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.Exit);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.Exit);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.Exit);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.Exit);

    /// <summary>
    /// Call termination is processed rather than ignored, but it still answers Exit.
    /// </summary>
    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.Exit);

    /// <summary>
    /// A timer firing here ends the flow as well.
    /// </summary>
    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.Exit);
}
