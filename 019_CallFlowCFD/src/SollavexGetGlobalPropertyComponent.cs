/*
 * Reads one system-wide parameter of the phone system into PropertyValue (empty when it isn't
 * set) as a call-flow step, the counterpart of SollavexSetGlobalPropertyComponent, and moves on.
 */
namespace CallFlow.CFD;

/// <summary>
/// Reads one named parameter through myCall.PS.GetParameterValue. No DN is opened here, so there is
/// nothing to dispose, and there is no not-found error path.
/// </summary>
public class SollavexGetGlobalPropertyComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Name of the parameter to read. When PropertyNameHandler is set, it is replaced on every run
    /// before the read.
    /// </summary>
    public string PropertyName { get; set; } = string.Empty;

    /// <summary>
    /// Empty before the first run. After that it holds the result of the latest run only.
    /// </summary>
    public string PropertyValue { get; private set; } = string.Empty;

    /// <summary>
    /// Optional delegate that supplies PropertyName at run time. Assigning null makes the component
    /// fall back to the property.
    /// </summary>
    private StringExpressionHandler propertyNameHandler;
    public StringExpressionHandler PropertyNameHandler { set => propertyNameHandler = value; }

    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (propertyNameHandler != null)
        {
            PropertyName = propertyNameHandler();
        }
        // A null from GetParameterValue becomes an empty string, so an unset parameter and one set
        // to "" both give PropertyValue "". An unknown name does not raise an error, unlike the
        // DN-based components.
        PropertyValue = myCall.PS.GetParameterValue(PropertyName) ?? string.Empty;
        // The trace always follows the read, so an empty result still logs PropertyValue=''.
        logFormatter.Trace("Global property value read for PropertyName='" + PropertyName + "' - PropertyValue='" + PropertyValue + "'");
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both Start overloads run the same synchronous read and wrap it in a completed task.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// The event handlers below all pass MoveToNextComponent to base helpers; call termination uses
    /// ProcessEventWithResult.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
