/*
 * Lists the agents of a queue as a call-flow step: the extension numbers of all its agents into
 * Extensions and of those logged in to it into LoggedInExtensions. A number that names no queue is
 * an error.
 */
using SOLLAVEX.Configuration;

namespace CallFlow.CFD;

/// <summary>
/// Both lists are built from the queue's QueueAgents inside one using, and the queue is disposed
/// before the trace reads them.
/// </summary>
public class SollavexGetQueueExtensionsComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Number of the queue DN. When QueueExtensionHandler is set, it is replaced on every run.
    /// </summary>
    public string QueueExtension { get; set; } = string.Empty;

    /// <summary>
    /// Replaced by a new list on each successful run, never appended to. It keeps agent numbers in
    /// the order QueueAgents yields them. If the run throws, the lists from the previous run stay.
    /// </summary>
    public List<string> Extensions { get; private set; } = new List<string>();

    /// <summary>
    /// Built by a second pass over QueueAgents that keeps only agents whose QueueStatus is
    /// LoggedIn.
    /// </summary>
    public List<string> LoggedInExtensions { get; private set; } = new List<string>();

    private StringExpressionHandler queueExtensionHandler;
    public StringExpressionHandler QueueExtensionHandler { set => queueExtensionHandler = value; }

    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (queueExtensionHandler != null)
        {
            QueueExtension = queueExtensionHandler();
        }
        using (DN dn = myCall.PS.GetDNByNumber(QueueExtension))
        {
            // A null lookup and a DN of another kind both fail the Queue test. A using statement
            // tolerates the null.
            if (dn is not Queue queue)
            {
                throw new Exception("Queue '" + QueueExtension + "' could not be found.");
            }
            // Agents whose DN or number is null are dropped rather than added as null entries.
            Extensions = queue.QueueAgents.Select(a => a.DN?.Number).Where(n => n != null).ToList();
            // Agents are filtered by status before their numbers are taken. For example, with
            // agents 101 LoggedIn, 102 LoggedOut and one LoggedIn agent without a DN, Extensions
            // is [101,102] and LoggedInExtensions is [101].
            LoggedInExtensions = queue.QueueAgents.Where(a => a.QueueStatus == QueueStatusType.LoggedIn).Select(a => a.DN?.Number).Where(n => n != null).ToList();
        }
        // The lists are joined with commas, so a queue with no agents logs Extensions='' and
        // LoggedIn=''.
        logFormatter.Trace("Queue extensions read for Queue='" + QueueExtension + "' - Extensions='" + string.Join(",", Extensions) + "' - LoggedIn='" + string.Join(",", LoggedInExtensions) + "'");
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both overloads run the same step synchronously; a missing queue throws directly from the
    /// call.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    /// <summary>
    /// The event handlers below return MoveToNextComponent; only termination goes through
    /// ProcessEventWithResult.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
