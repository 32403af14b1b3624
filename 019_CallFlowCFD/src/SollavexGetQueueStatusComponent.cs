/*
 * Reads an agent's queue status as a call-flow step, the counterpart of
 * SollavexSetQueueExtensionStatusComponent: with no queue given, the extension's status for all
 * queues; otherwise its status in that queue. Unknown extensions, queues and agents are errors.
 */
using SOLLAVEX.Configuration;

namespace CallFlow.CFD;

/// <summary>
/// Both inputs are resolved first. Whether QueueExtension is empty then decides which DN is opened
/// and where the status comes from.
/// </summary>
public class SollavexGetQueueStatusComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Selects the mode. Null or empty means the extension's own status; any other value is looked
    /// up as a queue number.
    /// </summary>
    public string QueueExtension { get; set; } = string.Empty;
    /// <summary>
    /// Extension number. It is opened as a DN only in extension mode; in queue mode it is only
    /// compared with agent numbers.
    /// </summary>
    public string Extension { get; set; } = string.Empty;
    /// <summary>
    /// Starts as LoggedOut, so reading it before any successful run gives LoggedOut.
    /// </summary>
    public QueueStatusType QueueStatus { get; private set; } = QueueStatusType.LoggedOut;

    /// <summary>
    /// Optional delegates evaluated at run time, queue first. Each one overwrites its property when
    /// set.
    /// </summary>
    private StringExpressionHandler queueExtensionHandler;
    public StringExpressionHandler QueueExtensionHandler { set => queueExtensionHandler = value; }

    private StringExpressionHandler extensionHandler;
    public StringExpressionHandler ExtensionHandler { set => extensionHandler = value; }

    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (queueExtensionHandler != null)
        {
            QueueExtension = queueExtensionHandler();
        }
        if (extensionHandler != null)
        {
            Extension = extensionHandler();
        }
        // Example: QueueExtension "" with Extension "101" reads the QueueStatus of 101 itself.
        // QueueExtension "800" with Extension "101" reads the status of 101's agent entry in queue
        // 800.
        if (string.IsNullOrEmpty(QueueExtension))
        {
            // A using statement tolerates null here. The type test raises not-found both for an
            // unknown number and for a DN that is not an extension.
            using (DN dn = myCall.PS.GetDNByNumber(Extension))
            {
                if (dn is not SOLLAVEX.Configuration.Extension extension)
                {
                    throw new Exception("Extension '" + Extension + "' could not be found.");
                }
                QueueStatus = extension.QueueStatus;
            }
        }
        else
        {
            // The same pattern applies to the queue: a null result or a DN of another kind gives
            // the queue not-found error.
            using (DN dn = myCall.PS.GetDNByNumber(QueueExtension))
            {
                if (dn is not Queue queue)
                {
                    throw new Exception("Queue '" + QueueExtension + "' could not be found.");
                }
                // Agents are matched by their DN's number using string equality, and the first
                // match wins; agents without a DN never match. A number that exists but is not an
                // agent of this queue raises the per-queue error.
                QueueAgent agent = queue.QueueAgents.FirstOrDefault(a => a.DN?.Number == Extension)
                    ?? throw new Exception("Extension='" + Extension + "' could not be found for Queue='" + QueueExtension + "'.");
                QueueStatus = agent.QueueStatus;
            }
        }
        // In extension mode this logs Queue='', which tells the two modes apart in the log.
        logFormatter.Trace("Queue status read for Queue='" + QueueExtension + "' - Extension='" + Extension + "' - Status='" + QueueStatus + "'");
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both overloads run the same step synchronously and return a completed task; errors are
    /// thrown directly.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// The event handlers below all pass MoveToNextComponent on; call termination alone uses
    /// ProcessEventWithResult.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
