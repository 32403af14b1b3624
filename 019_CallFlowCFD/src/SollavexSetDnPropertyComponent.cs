/*
 * Sets one property of a DN (extension, queue, IVR...) as a call-flow step and saves the DN, the
 * counterpart of SollavexGetDnPropertyComponent, then moves on. A number that names no DN is an
 * error.
 */
using SOLLAVEX.Configuration;

namespace CallFlow.CFD;

/// <summary>
/// Writes a property to a DN and saves it. All three inputs are public setters, and each can
/// instead be supplied by a handler.
/// </summary>
public class SollavexSetDnPropertyComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Number of the DN to change. When ExtensionHandler is set, it is replaced on every run.
    /// </summary>
    public string Extension { get; set; } = string.Empty;

    public string PropertyName { get; set; } = string.Empty;

    /// <summary>
    /// Value to write. Unlike the result of the get counterpart, it can be set from outside, and
    /// PropertyValueHandler overwrites it on each run when set.
    /// </summary>
    public string PropertyValue { get; set; } = string.Empty;

    /// <summary>
    /// Optional delegates evaluated at run time in the order number, name, value. Each one
    /// overwrites its property when set.
    /// </summary>
    private StringExpressionHandler extensionHandler;
    public StringExpressionHandler ExtensionHandler { set => extensionHandler = value; }

    private StringExpressionHandler propertyNameHandler;
    public StringExpressionHandler PropertyNameHandler { set => propertyNameHandler = value; }

    private StringExpressionHandler propertyValueHandler;
    public StringExpressionHandler PropertyValueHandler { set => propertyValueHandler = value; }

    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        // All three expressions are evaluated before the trace and the lookup, so the trace
        // already shows the resolved values.
        if (extensionHandler != null)
        {
            Extension = extensionHandler();
        }
        if (propertyNameHandler != null)
        {
            PropertyName = propertyNameHandler();
        }
        if (propertyValueHandler != null)
        {
            PropertyValue = propertyValueHandler();
        }
        // Written before the lookup, so a missing DN still leaves this line followed by the
        // exception. Only the second trace marks a completed write.
        logFormatter.Trace("Setting DN property value for Extension='" + Extension + "' - PropertyName='" + PropertyName + "' - PropertyValue='" + PropertyValue + "'");
        // The null check comes before the using takes the DN, so a missing DN throws before
        // anything is changed or needs disposing.
        using (DN dn = myCall.PS.GetDNByNumber(Extension) ?? throw new Exception("DN '" + Extension + "' could not be found."))
        {
            // SetProperty and Save both run inside the using, so the change is saved before the DN
            // is disposed. If Save throws, the DN is still disposed and the second trace is not
            // written.
            dn.SetProperty(PropertyName, PropertyValue);
            dn.Save();
        }
        // Leaves out the value; the earlier trace already recorded it.
        logFormatter.Trace("DN property value set for Extension='" + Extension + "' - PropertyName='" + PropertyName + "'");
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both overloads run the same step synchronously and return a completed task; lookup and save
    /// errors are thrown directly from the call.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// Every event handler below passes MoveToNextComponent to a base helper; call termination is
    /// processed rather than ignored.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
