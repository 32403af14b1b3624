/*
 * Sets an agent's queue status, either for all queues or for one named queue. Handlers are
 * evaluated first, so the resulting QueueExtension picks the branch. When it is empty, Extension
 * is looked up as an extension. Its status is written, and any conflicting forced status on the
 * active profile is cleared before saving. Otherwise the queue is looked up and the matching
 * agent's status is set and saved. Lookup failures and unknown agents throw, and the DN objects
 * are disposed on every path.
 */
using System;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlow.CFD;

public class SollavexSetQueueExtensionStatusComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    public string QueueExtension { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to logging in; the value is written as is by both branches.
    /// </summary>
    public QueueStatusType QueueStatus { get; set; } = QueueStatusType.LoggedIn;

    private StringExpressionHandler queueExtensionHandler;
    public StringExpressionHandler QueueExtensionHandler { set => queueExtensionHandler = value; }

    private StringExpressionHandler extensionHandler;
    public StringExpressionHandler ExtensionHandler { set => extensionHandler = value; }

    private EventResults ExecuteStart()
    {
        // These are evaluated before the branch test, so an expression that yields an empty queue
        // number selects the all-queues path.
        if (queueExtensionHandler != null)
        {
            QueueExtension = queueExtensionHandler();
        }
        if (extensionHandler != null)
        {
            Extension = extensionHandler();
        }

        // A null or empty queue means the status applies to the extension itself across all its
        // queues.
        if (string.IsNullOrEmpty(QueueExtension))
        {
            // The using block disposes the DN even when the type check below throws.
            using (DN dn = myCall.PS.GetDNByNumber(Extension))
            {
                // A null lookup result also fails this pattern, so a missing number and a
                // non-extension DN both end in the same exception.
                if (dn is not SOLLAVEX.Configuration.Extension extension)
                {
                    throw new Exception("Extension '" + Extension + "' could not be found.");
                }

                logFormatter.Trace("Setting queue extension status for all queues - Extension='" + Extension + "' - Status='" + QueueStatus.ToString() + "'");

                extension.QueueStatus = QueueStatus;
                // The forced status is read from the override profile when one is active,
                // otherwise from the current profile.
                var currentProfileStatus = extension.IsOverrideActiveNow ? extension.CurrentProfileOverride.ForceQueueStatus : extension.CurrentProfile.ForceQueueStatus;
                // The code treats -1 as no forced value, and -1 is what it writes to release one.
                // If the forced value already equals the new status, it is left alone. If it
                // differs, the forced value is reset so it no longer conflicts with the status
                // just written.
                if (currentProfileStatus != -1 && currentProfileStatus != (int)QueueStatus)
                {
                    if (extension.IsOverrideActiveNow)
                    {
                        extension.CurrentProfileOverride.ForceQueueStatus = -1;
                    }
                    else
                    {
                        extension.CurrentProfile.ForceQueueStatus = -1;
                    }
                }
                // A single Save stores the status and any profile change together.
                extension.Save();

                logFormatter.Trace("Status set for all queues - Extension='" + Extension + "' - Status='" + QueueStatus.ToString() + "'");
            }
        }
        else
        {
            using (DN dn = myCall.PS.GetDNByNumber(QueueExtension))
            {
                // As above, a null or non-queue DN throws before anything is changed.
                if (dn is not Queue queue)
                {
                    throw new Exception("Queue '" + QueueExtension + "' could not be found.");
                }

                logFormatter.Trace("Setting queue extension status for Queue='" + QueueExtension + "' - Extension='" + Extension + "' - Status='" + QueueStatus.ToString() + "'");

                // The loop stops at the first agent whose number matches, so only that entry is
                // updated.
                var foundAgent = false;
                foreach (QueueAgent agent in queue.QueueAgents)
                {
                    if (agent.DN.Number == Extension)
                    {
                        agent.QueueStatus = QueueStatus;
                        foundAgent = true;
                        break;
                    }
                }
                // The save runs even when no agent matched, and the exception below comes after
                // it.
                queue.Save();

                if (!foundAgent)
                {
                    throw new Exception("Extension='" + Extension + "' could not be found for Queue='" + QueueExtension + "'.");
                }

                logFormatter.Trace("Status set for Queue='" + QueueExtension + "' - Extension='" + Extension + "' - Status='" + QueueStatus.ToString() + "'");
            }
        }
        // Both successful paths continue the flow; failures reach the caller only as exceptions.
        return EventResults.MoveToNextComponent;
    }

    public override Task<EventResults> Start(System.Collections.Generic.Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart());

    public override Task<EventResults> Start(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart());

    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, System.Collections.Generic.Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
