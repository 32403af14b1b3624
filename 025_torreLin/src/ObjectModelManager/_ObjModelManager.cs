/*
 * Turns the phone system's insert, update and delete notifications into typed change events for
 * listeners. The constructor subscribes three handlers that only push each notification, with its
 * operation, into a RefQueue, and it starts HandleObjModelEvents. That loop reads the queue and
 * raises one event, chosen by the changed object's type or entity name. RefQueue merges
 * notifications for the same entity name and record ID: one QueueRef is enqueued once per
 * notification, but only its last channel entry is delivered, carrying the newest arguments and
 * operation. Dispose cancels the shared token, unsubscribes and waits for the reading loop to
 * finish.
 */
using Microsoft.Extensions.Logging;

namespace _torreLin.ObjectModelManager;

internal class ObjModelManager : RenleLia.ITranscriptionDataProvider, IObjectModelManager, IDisposable
{
    /// <summary>
    /// Shared by the notification handlers, which write to it, and the reading loop, which is its
    /// only reader.
    /// </summary>
    private readonly RefQueue refQueue = new();
    private readonly SOLLAVEX.Configuration.IPhoneSystem _psRoot;
    /// <summary>
    /// The reading loop; Dispose blocks on it, so the loop must end once bStop is cancelled.
    /// </summary>
    private readonly Task myTask;
    /// <summary>
    /// Cancelling it makes the pending read throw and ends the loop; it is disposed only after the
    /// loop has finished.
    /// </summary>
    private readonly CancellationTokenSource bStop = new();
    private readonly ILogger<ObjModelManager> logger;

    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? ExtensionChanged;
    public event Action<SOLLAVEX.Configuration.Group, SOLLAVEX.Configuration.UpdateOperation>? GroupChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? RegistrationRecord;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? QChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? RgChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? IvrChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? ParameterChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? ExternalLineChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? TenantChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? PhoneBookEntryChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? StatisticsChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? ActiveConnectionChanged;
    public event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? RoutePointChanged;


    public ObjModelManager(SOLLAVEX.Configuration.IPhoneSystem root, ILogger<ObjModelManager> logger)
    {
        _psRoot = root;
        this.logger = logger;
        _psRoot.Inserted += psInserted;
        _psRoot.Updated += psUpdated;
        _psRoot.Deleted += psDeleted;
        // The loop runs on the calling thread only until its first await. Because the channel
        // disallows synchronous continuations, later iterations resume on thread pool
        // continuations rather than inline on the thread whose write completed the read.
        myTask = HandleObjModelEvents();
    }

    /// <summary>
    /// Handlers only enqueue, which keeps the work done on the phone system's notification thread
    /// short; the operation comes from which of the three events fired.
    /// </summary>
    private void psInserted(object sender, SOLLAVEX.Configuration.NotificationEventArgs e)
    {
        refQueue.Put(e, SOLLAVEX.Configuration.UpdateOperation.inserted);
    }
    private void psUpdated(object sender, SOLLAVEX.Configuration.NotificationEventArgs e)
    {
        refQueue.Put(e, SOLLAVEX.Configuration.UpdateOperation.updated);
    }
    private void psDeleted(object sender, SOLLAVEX.Configuration.NotificationEventArgs e)
    {
        refQueue.Put(e, SOLLAVEX.Configuration.UpdateOperation.deleted);
    }

    public async Task HandleObjModelEvents()
    {
        while (!bStop.IsCancellationRequested)
        {
            try
            {
                var item = await refQueue.Get(bStop.Token);
                // Null means this entry was superseded by a later notification for the same
                // record, which is delivered through its own entry.
                if (item == null)
                {
                    continue;
                }
                // Directory number objects are dispatched by type. The first matching case wins,
                // and a DN type matching no case raises nothing.
                if (item.Args.ConfObject is SOLLAVEX.Configuration.DN dn)
                {
                    switch (dn)
                    {
                        // A Group counts only when its entity name is GRP; otherwise it falls
                        // through to the remaining type cases. Unlike the others, this event
                        // passes the Group object itself rather than the arguments.
                        case SOLLAVEX.Configuration.Group grp when item.Args.EntityName == "GRP":
                            GroupChanged?.Invoke(grp, item.Operation);
                            continue;
                        case SOLLAVEX.Configuration.Extension:
                            ExtensionChanged?.Invoke(item.Args, item.Operation);
                            continue;
                        case SOLLAVEX.Configuration.Queue:
                            QChanged?.Invoke(item.Args, item.Operation);
                            continue;
                        case SOLLAVEX.Configuration.RingGroup:
                            RgChanged?.Invoke(item.Args, item.Operation);
                            continue;
                        case SOLLAVEX.Configuration.IVR:
                            IvrChanged?.Invoke(item.Args, item.Operation);
                            continue;
                        case SOLLAVEX.Configuration.ExternalLine:
                            ExternalLineChanged?.Invoke(item.Args, item.Operation);
                            continue;
                        case SOLLAVEX.Configuration.RoutePoint:
                            RoutePointChanged?.Invoke(item.Args, item.Operation);
                            // Break and continue behave the same here, since nothing follows the
                            // switch in the loop body.
                            break;
                    }
                }
                else
                {
                    // For non-DN objects, REGISTRAR is matched by entity name before any type
                    // test, and HOLIDAY records are reported through TenantChanged. Objects of any
                    // other type are dropped.
                    if (item.Args.EntityName == "REGISTRAR")
                    {
                        RegistrationRecord?.Invoke(item.Args, item.Operation);
                    }
                    else if ((item.Args.ConfObject is SOLLAVEX.Configuration.Tenant) || (item.Args.EntityName == "HOLIDAY"))
                    {
                        TenantChanged?.Invoke(item.Args, item.Operation);
                    }
                    else if (item.Args.ConfObject is SOLLAVEX.Configuration.Parameter)
                    {
                        ParameterChanged?.Invoke(item.Args, item.Operation);
                    }
                    else if (item.Args.ConfObject is SOLLAVEX.Configuration.PhoneBookEntry)
                    {
                        PhoneBookEntryChanged?.Invoke(item.Args, item.Operation);
                    }
                    else if (item.Args.ConfObject is SOLLAVEX.Configuration.Statistics)
                    {
                        StatisticsChanged?.Invoke(item.Args, item.Operation);
                    }
                    else if (item.Args.ConfObject is SOLLAVEX.Configuration.ActiveConnection)
                    {
                        ActiveConnectionChanged?.Invoke(item.Args, item.Operation);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Dispose, so re-checking the loop condition ends the
                // loop.
                continue;
            }
            catch (Exception e)
            {
                // Any other failure, including one thrown by a listener, is logged and the loop
                // goes on with the next item; the failed item is not retried.
                LoggerNet.Log.Exception(e);
            }
        }

        logger.LogInformation("HandleObjModelEvents() has exited");
    }

    public void Dispose()
    {
        logger.LogInformation("Stopping object model manager...");
        // Cancel first so the pending read throws and the loop can exit. The token source is
        // disposed only after Wait returns, when the loop no longer uses it.
        bStop.Cancel();
        _psRoot.Inserted -= psInserted;
        _psRoot.Updated -= psUpdated;
        _psRoot.Deleted -= psDeleted;


        myTask?.Wait();

        logger.LogInformation("object model manager stopped");
        bStop.Dispose();
    }
}

/// <summary>
/// One pending change to a single record, shared by every channel entry queued for that record
/// until the last of them is read.
/// </summary>
internal class QueueRef
{
    public QueueRef(SOLLAVEX.Configuration.NotificationEventArgs data, SOLLAVEX.Configuration.UpdateOperation operation)
    {
        Operation = operation;
        Args = data;
        // The count equals the number of channel entries still pointing at this object.
        referenceCount = 1;
    }

    public SOLLAVEX.Configuration.UpdateOperation Operation { get; private set; }
    public SOLLAVEX.Configuration.NotificationEventArgs Args { get; private set; }


    /// <summary>
    /// Replaces the arguments and operation with the newest ones, so only the last operation is
    /// delivered: an insert followed by a delete reaches listeners as a delete alone.
    /// </summary>
    public void Update(SOLLAVEX.Configuration.NotificationEventArgs data, SOLLAVEX.Configuration.UpdateOperation operation)
    {
        Args = data;
        Operation = operation;
        referenceCount++;
    }

    private int referenceCount;

    /// <summary>
    /// Called once per entry read, and returns true only for the last one. Three notifications for
    /// one record give a count of 3; the first two reads drop it to 2 and 1 and return false, and
    /// the third reaches 0 and returns true.
    /// </summary>
    public bool NeedProcess()
    {
        referenceCount--;
        return referenceCount == 0;
    }

}


internal class RefQueue
{
    /// <summary>
    /// Pending records by entity name, then by record ID. A record's inner entry is removed when it
    /// is delivered, but emptied outer entries stay.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, QueueRef>> queueRefs = [];
    /// <summary>
    /// Unbounded and never completed, so TryWrite always succeeds; all writes happen under the
    /// lock, which keeps the single-writer setting true.
    /// </summary>
    private readonly System.Threading.Channels.Channel<QueueRef> theQueue = System.Threading.Channels.Channel.CreateUnbounded<QueueRef>(
        new System.Threading.Channels.UnboundedChannelOptions { AllowSynchronousContinuations = false, SingleReader = true, SingleWriter = true });


    public void Put(SOLLAVEX.Configuration.NotificationEventArgs notification, SOLLAVEX.Configuration.UpdateOperation op)
    {
        // Notifications without an object are dropped and never reach listeners.
        if (notification.ConfObject == null)
        {
            return;
        }

        // The lock keeps the dictionaries and each QueueRef's count consistent between the
        // notifying thread and the reader in Get.
        lock (queueRefs)
        {
            QueueRef? old = null;
            queueRefs.TryGetValue(notification.EntityName, out var ordersBySender);
            if (ordersBySender == null)
            {   // there are no pending orders for notification.EntityName
                queueRefs[notification.EntityName] = ordersBySender = [];
            }
            else
            {   // there are some pending orders for notification.EntityName
                // lets look for an order with the same notification.RecID
                ordersBySender.TryGetValue(notification.RecID, out old);
            }

            if (old == null)
            {   // there are no order with the same ID
                old = new QueueRef(notification, op);
                ordersBySender[notification.RecID] = old;
            }
            else
            {
                old.Update(notification, op);
            }
            // The same QueueRef is written again on every notification, so its place in delivery
            // order is that of its latest notification.
            theQueue.Writer.TryWrite(old);
            // The placeholders put the operation first, then the entity name and the record ID.
            LoggerNet.Log.Debug("Enqueue {2}.{0}.{1}", old.Args.EntityName, old.Args.RecID, op);
        }
    }

    public async Task<QueueRef?> Get(CancellationToken token)
    {
        // ReadAsync throws OperationCanceledException when the token is cancelled, and the loop
        // catches it to stop.
        var aItem = await theQueue.Reader.ReadAsync(token);
        if (aItem != null)
        {
            lock (queueRefs)
            {
                if (aItem.NeedProcess())
                {
                    // Removing the key makes the next notification for this record create a fresh
                    // QueueRef with a count of 1. The key is taken from the newest arguments,
                    // which share entity name and record ID with the first, because only matching
                    // notifications update a QueueRef.
                    queueRefs[aItem.Args.EntityName].Remove(aItem.Args.RecID);
                    LoggerNet.Log.Debug("Dequeue {2}.{0}.{1}", aItem.Args.EntityName, aItem.Args.RecID, aItem.Operation);
                    return aItem;
                }
                return null;
            }
        }
        return null;
    }
}
