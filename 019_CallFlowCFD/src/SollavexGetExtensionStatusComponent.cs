/*
 * Reads the status of an extension, the name of its current forwarding profile (Available, Away,
 * Out of office...; the override profile while one is active), into ExtensionStatus as a call-flow
 * step, the counterpart of SollavexSetExtensionStatusComponent, and moves on. A number that names
 * no extension is an error.
 */
using SOLLAVEX.Configuration;

namespace CallFlow.CFD;

/// <summary>
/// Reads the name of an extension's active forwarding profile. The lookup, type test and choice of
/// profile all happen inside one using, so the DN is disposed before the trace is written.
/// </summary>
public class SollavexGetExtensionStatusComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Number to look up. When ExtensionHandler is set, it is replaced on every run.
    /// </summary>
    public string Extension { get; set; } = string.Empty;

    /// <summary>
    /// Profile name from the last successful run. It is empty before the first run and when the
    /// chosen profile is null.
    /// </summary>
    public string ExtensionStatus { get; private set; } = string.Empty;

    private StringExpressionHandler extensionHandler;
    public StringExpressionHandler ExtensionHandler { set => extensionHandler = value; }

    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (extensionHandler != null)
        {
            Extension = extensionHandler();
        }
        // GetDNByNumber may return null here. A using statement accepts null, and the type test
        // below turns both a missing number and a DN of another kind into the same error.
        using (DN dn = myCall.PS.GetDNByNumber(Extension))
        {
            // A DN that exists but is not an extension fails as well. For example, passing a
            // queue's number 800 raises "Extension '800' could not be found."
            if (dn is not SOLLAVEX.Configuration.Extension extension)
            {
                throw new Exception("Extension '" + Extension + "' could not be found.");
            }
            // The override is checked first. While IsOverrideActiveNow is true, the override
            // profile's name is taken even if CurrentProfile is set. A null profile on the chosen
            // side gives an empty string, with no fallback to the other profile.
            ExtensionStatus = (extension.IsOverrideActiveNow ? extension.CurrentProfileOverride : extension.CurrentProfile)?.Name ?? string.Empty;
        }
        logFormatter.Trace("Extension status read for Extension='" + Extension + "' - Status='" + ExtensionStatus + "'");
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both overloads run the same step synchronously; an unknown number throws directly from the
    /// call.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// The event handlers below all return MoveToNextComponent through base helpers; only
    /// termination is processed rather than ignored.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
