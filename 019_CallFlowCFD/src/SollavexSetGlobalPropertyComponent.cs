/*
 * Sets one system-wide parameter as a step in a call flow. On start, the optional handlers
 * re-evaluate the name and value, and the pair is passed to the phone system's SetParameter. The
 * flow then always moves on to the next component. Every other event goes to base-class helpers
 * that also return MoveToNextComponent, so the component never waits on the caller.
 */
using System.Threading.Tasks;
using SOLLAVEX.PBXAPI;

namespace CallFlow.CFD;

public class SollavexSetGlobalPropertyComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// This is the static name, used when no name handler is set; a handler overwrites it at each
    /// start.
    /// </summary>
    public string PropertyName { get; set; } = string.Empty;

    public string PropertyValue { get; set; } = string.Empty;

    /// <summary>
    /// These handlers run at each start, so the name and value reflect the flow's state when the
    /// step runs, not when it was configured.
    /// </summary>
    private StringExpressionHandler propertyNameHandler;
    private StringExpressionHandler propertyValueHandler;

    /// <summary>
    /// These are write-only setters; leaving a handler null keeps the matching static property in
    /// use.
    /// </summary>
    public StringExpressionHandler PropertyNameHandler { set => propertyNameHandler = value; }
    public StringExpressionHandler PropertyValueHandler { set => propertyValueHandler = value; }

    private EventResults ExecuteStart()
    {
        // The name is evaluated before the value, and both before anything is logged or written.
        if (propertyNameHandler != null)
        {
            PropertyName = propertyNameHandler();
        }
        if (propertyValueHandler != null)
        {
            PropertyValue = propertyValueHandler();
        }

        logFormatter.Trace("Setting global property value for PropertyName='" + PropertyName + "' - PropertyValue='" + PropertyValue + "'");
        // Nothing catches exceptions here, so a failure in SetParameter escapes from Start.
        myCall.PS.SetParameter(PropertyName, PropertyValue);
        logFormatter.Trace("Global property value set for PropertyName='" + PropertyName + "' - PropertyValue='" + PropertyValue + "'");
        // No outcome is checked; once the call returns, the flow always continues.
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both Start overloads run the same synchronous logic and wrap it in a completed task; the
    /// timer, temp file manager and prompt queue are not used.
    /// </summary>
    public override Task<EventResults> Start(System.Collections.Generic.Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart());

    public override Task<EventResults> Start(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart());

    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    /// <summary>
    /// Unlike the other events, call termination goes through ProcessEventWithResult rather than an
    /// Ignore helper.
    /// </summary>
    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
