/*
 * Decrements a whole-number flow variable by one as a call-flow step (Variable.Decrement: long, int and
 * short values; others are left as they are) and moves on. A variable name the flow doesn't hold
 * is an error.
 */
namespace CallFlow.CFD;

public class DecrementVariableComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Looked up exactly as given in the map passed to Start on each run, with no trimming or
    /// evaluation.
    /// </summary>
    public string VariableName { get; set; } = string.Empty;

    /// <summary>
    /// Runs synchronously and is wrapped in Task.FromResult. A missing variable therefore throws
    /// from the Start call itself rather than in a faulted task.
    /// </summary>
    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (!variableMap.TryGetValue(VariableName, out var variable))
        {
            throw new ArgumentException("VariableName='" + VariableName + "' not found.");
        }
        // Value is read after Decrement, so the trace shows the new value, or the unchanged one
        // for types Decrement leaves alone.
        variable.Decrement();
        logFormatter.Trace("Variable decremented - VariableName='" + VariableName + "' - Value='" + variable.Value + "'");
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both Start overloads share one path, so dialers and calls decrement the same way.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    /// <summary>
    /// The decrement has already happened when Start returns. A later call-terminated event is
    /// processed and moves on like the other events.
    /// </summary>
    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
