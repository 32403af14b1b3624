/*
 * Sets the status of an extension as a call-flow step: the forwarding profile of the given name
 * becomes its current profile (an active override is cleared so that it shows), and the extension
 * is saved, the counterpart of SollavexGetExtensionStatusComponent. A number that names no
 * extension, or a profile name the extension doesn't have, is an error.
 */
using SOLLAVEX.Configuration;

namespace CallFlow.CFD;

public class SollavexSetExtensionStatusComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Defaults to empty and is overwritten at each start whenever an extension handler has been
    /// assigned, so a set handler always wins over a value set directly.
    /// </summary>
    public string Extension { get; set; } = string.Empty;

    public string ExtensionStatus { get; set; } = string.Empty;

    private StringExpressionHandler extensionHandler;
    public StringExpressionHandler ExtensionHandler { set => extensionHandler = value; }

    private StringExpressionHandler extensionStatusHandler;
    public StringExpressionHandler ExtensionStatusHandler { set => extensionStatusHandler = value; }

    /// <summary>
    /// Runs the whole step synchronously. Errors are thrown rather than returned, and on success
    /// the result is always MoveToNextComponent.
    /// </summary>
    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (extensionHandler != null)
        {
            Extension = extensionHandler();
        }
        if (extensionStatusHandler != null)
        {
            ExtensionStatus = extensionStatusHandler();
        }
        // The DN is disposed when the block ends, after the extension has been saved.
        using (DN dn = myCall.PS.GetDNByNumber(Extension))
        {
            // A null lookup result and a DN of any other kind both fail this pattern, so both
            // report the same not-found error.
            if (dn is not SOLLAVEX.Configuration.Extension extension)
            {
                throw new Exception("Extension '" + Extension + "' could not be found.");
            }
            // Names are compared ignoring case, so a status of "away" selects a profile named
            // "Away". If two names differ only by case, the first one in the list wins.
            FwdProfile profile = extension.FwdProfiles.FirstOrDefault(p => string.Equals(p.Name, ExtensionStatus, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("Status '" + ExtensionStatus + "' could not be found for Extension='" + Extension + "'.");
            logFormatter.Trace("Setting extension status for Extension='" + Extension + "' - Status='" + profile.Name + "'");
            // The override is reset before the profile is assigned, because an active override
            // would otherwise keep the new current profile from taking effect.
            if (extension.IsOverrideActiveNow)
            {
                extension.ResetCurrentProfileOverride();
            }
            extension.CurrentProfile = profile;
            // Without Save, the assignments above only change this in-memory object.
            extension.Save();
        }
        // This logs the status text as it was requested, which may differ in case from the profile
        // name logged earlier.
        logFormatter.Trace("Extension status set for Extension='" + Extension + "' - Status='" + ExtensionStatus + "'");
        return EventResults.MoveToNextComponent;
    }

    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// Both Start overloads run the same work and ignore the timer, prompt and wav managers.
    /// </summary>
    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// The DTMF, prompt, transfer, make-call and timeout events are ignored, and each still returns
    /// MoveToNextComponent.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    /// <summary>
    /// Unlike the other events, call termination goes through ProcessEventWithResult. Its result is
    /// also MoveToNextComponent.
    /// </summary>
    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
