/*
 * Reads one value attached to the call (the data AttachCallDataComponent and the core attach to
 * the connection) into DataValue, empty when the name isn't attached, and moves on. Only the
 * call-event Start runs it; a dialer has no call.
 */
namespace CallFlow.CFD;

public class GetAttachedCallDataComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    public string DataName { get; set; } = string.Empty;

    public string DataValue { get; private set; } = string.Empty;

    private StringExpressionHandler dataNameHandler;
    public StringExpressionHandler DataNameHandler { set => dataNameHandler = value; }

    /// <summary>
    /// Resolves the name before reading the call, so the lookup and the trace both use the
    /// handler's result. For example, if the handler returns "lang" and the call holds "fr" under
    /// that name, DataValue becomes "fr" and the trace shows Name='lang' - Value='fr'.
    /// </summary>
    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        // A handler that is set wins on every run and overwrites any DataName assigned directly.
        // Without one, the last assigned DataName is used as it stands.
        if (dataNameHandler != null)
        {
            DataName = dataNameHandler();
        }
        // A name the call indexer answers with null gives an empty string, not null. Each run
        // overwrites DataValue, so no value from an earlier run is carried over.
        DataValue = myCall[DataName] ?? string.Empty;
        logFormatter.Trace("Attached data read Name='" + DataName + "' - Value='" + DataValue + "'");
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// The overload without timer, wav file and prompt queue arguments always throws
    /// InvalidOperationException, so this component fails as soon as that entry point is used.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
    {
        throw new InvalidOperationException("GetAttachedCallDataComponent can't be executed by a dialer.");
    }

    /// <summary>
    /// This is the entry point that does the work. The read is synchronous and returned as an
    /// already completed task, so an exception from it reaches the caller directly rather than as a
    /// faulted task.
    /// </summary>
    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// Every event handler from here on hands MoveToNextComponent to a base helper. Call
    /// termination goes through ProcessEventWithResult; DTMF, prompt, transfer, make-call and
    /// timeout events go through the ignore helpers.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
