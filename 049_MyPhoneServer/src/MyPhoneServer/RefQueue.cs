/*
 * Coalesces configuration change notifications into one QueueRef per entity name and record ID,
 * and hands them to a single consumer through a waitable queue. Put merges a notification into an
 * existing ref or creates a new one, then enqueues it. Get dequeues a ref, removes it from the
 * lookup and records it as the item in progress. A TRANSACTION notification carries the entity
 * names and record IDs it will touch. It waits while the consumer still holds one of those
 * records, and Get waits while a dequeued ref belongs to a running transaction. Both sides use
 * queueRefs as the one lock and as the Monitor signal.
 */
namespace MyPhoneServer;

using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLLAVEX.Configuration;
using static MyPhoneServer.Common.InjectionVariables;

internal class RefQueue : IDisposable
{
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.RefQueue");

    /// <summary>
    /// While true, Put drops every notification, so nothing is queued until Start is called.
    /// </summary>
    private bool stop = true; //stop immediately on startup

    private readonly WaitableQueue<QueueRef> theQueue = new();

    /// <summary>
    /// Maps entity name to record ID to the pending ref, with at most one ref per record, so later
    /// changes merge into it instead of queueing new objects.
    /// </summary>
    private readonly Dictionary<string /* EntityName */, Dictionary<int, QueueRef>> queueRefs = new Dictionary<string, Dictionary<int, QueueRef>>();

    private bool transactionActive;
    private int transactionID;
    /// <summary>
    /// Maps entity names to the record IDs the running transaction touches; null outside a
    /// transaction.
    /// </summary>
    private Dictionary<string, int[]> updating;
    /// <summary>
    /// Holds the ref last returned by Get. The consumer's next Get call clears it and pulses, which
    /// is how a waiting transaction learns that processing is done.
    /// </summary>
    private QueueRef current_process;

    /// <summary>
    /// Discards everything pending and makes Put ignore further notifications; Start clears the
    /// same way but reopens the queue.
    /// </summary>
    public void Stop()
    {
        lock (queueRefs)
        {
            queueRefs.Clear();
            theQueue.Clear();

            stop = true;
        }
    }
    public void Start()
    {
        lock (queueRefs)
        {
            queueRefs.Clear();
            theQueue.Clear();

            stop = false;
        }
    }


    public void putVerificationEvent(String dataclass, int RecID, object theObject)
    {
        Log.LogDebug("Put verification event for {Value}", theObject);

        Put(new NotificationEventArgs(dataclass, RecID, theObject, UpdateOperation.Inserted), true);
    }


    /// <summary>
    /// Unknown numbers are only logged; a DN that is found goes through putVerificationEvent.
    /// </summary>
    public void putDNUpdate(string dnnumber)
    {
        var dn = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(dnnumber);
        if (dn != null)
        {
            Log.LogTrace("Put verification event for DN '{Dn}'", dn);
            putVerificationEvent(dn.EntityName, dn.ID, dn);
        }
        else
        {
            Log.LogTrace("Verification event for inexisting DN '{Dnnumber}'", dnnumber);
        }
    }

    public void Put(NotificationEventArgs notification, bool verification = false)
    {
        // Transaction markers are never queued; they only set or clear the transaction state under
        // the lock.
        if (notification.EntityName == "TRANSACTION")
        {
            // handle start and end of transaction
            switch (notification.Operation)
            {
                case UpdateOperation.StartTransaction:
                    lock (queueRefs)
                    {
                        transactionActive = true;
                        transactionID = notification.RecID;
                        // ConfObject must be the entity-name-to-record-IDs map; any other type
                        // throws InvalidCastException here.
                        updating = (Dictionary<string, int[]>)notification.ConfObject;


                        Log.LogTrace("Transaction {Name} starts", notification.EntityName);

                        // If the consumer is processing a record this transaction touches, this
                        // waits until Get pulses on its next call. Monitor.Wait releases the lock
                        // meanwhile, so Get can take it.
                        if (current_process != null && updating.TryGetValue(current_process.args.EntityName, out var affected) && affected.Contains(current_process.args.RecID))
                        {
                            var ifc_process = current_process;

                            Log.LogTrace("Transaction {TransactionId} waits for processing of {Name}.{Id}", transactionID, ifc_process.args.EntityName, ifc_process.args.RecID);

                            while (!Monitor.Wait(queueRefs))
                            {

                            }


                            Log.LogTrace("Transaction {TransactionId} continues after processing of {Name}.{Id} was done", transactionID, ifc_process.args.EntityName, ifc_process.args.RecID);
                        }

                    }

                    break;

                case UpdateOperation.EndTransaction:
                    lock (queueRefs)
                    {
                        transactionActive = false;
                        updating = null;
                        // Wakes a consumer held in Get while waiting for this transaction's
                        // records.
                        Monitor.Pulse(queueRefs);

                        Log.LogTrace("Transaction {Id} ends", notification.RecID);
                    }
                    break;

                case UpdateOperation.Inserted:
                default:
                    break;
            }


            return;
        }



        //put to queue

        if (notification.ConfObject != null)
        {

            // Non-transaction notifications without a ConfObject never reach this point.
            lock (queueRefs)
            {
                if (stop)
                {
                    return;
                }

                if (!queueRefs.TryGetValue(notification.EntityName, out var entity))
                {
                    entity = new Dictionary<int, QueueRef>();
                    queueRefs[notification.EntityName] = entity;
                }


                var putIt = false;

                if (!entity.TryGetValue(notification.RecID, out var val))
                {
                    putIt = true;
                    // The first event for a record always enqueues, and the ref remembers whether
                    // it was only a verification.
                    val = new QueueRef(notification)
                    {
                        verification_only = verification
                    };
                    entity.Add(notification.RecID, val);
                }
                else
                {
                    // A real update merges into the pending ref and turns a verification-only ref
                    // into a full one; a verification on an existing ref changes nothing.
                    if (!verification)
                    {
                        val.update(notification);
                        if (val.verification_only)
                        {
                            val.verification_only = false;
                        }
                    }
                }

                // check if queue has already this item.
                // if so only put into queue if this is not only verification. force verification to be set to false

                if (putIt || !val.verification_only)
                {
                    // Runs for new refs and for refs that are not verification-only, so the same
                    // ref object can sit in the queue more than once. Example: two verifications
                    // for one record enqueue once, and the second logs a skip.
                    theQueue.Enqueue(val);
                }
                else
                {
                    Log.LogDebug("Skip verification event. Update already enqueued for {Obj}", notification.ConfObject);
                }
            }
        }
    }


    /// <summary>
    /// Loops until a ref is ready or bStop is true; a null from Dequeue just repeats the loop, so
    /// bStop is rechecked. The consumer must call Get again after finishing a ref, because that
    /// call releases a transaction waiting on it.
    /// </summary>
    public QueueRef Get(int timeout, ref bool bStop)
    {
        while (!bStop)
        {
            QueueRef val;


            lock (queueRefs)
            {
                if (current_process != null)
                {
                    Monitor.Pulse(queueRefs);
                    current_process = null;
                }
            }

            val = theQueue.Dequeue(timeout);

            if (val != null)
            {
                lock (queueRefs)
                {
                    var ready = val.NeedProcess();
                    if (ready)
                    {
                        Log.LogDebug("{Operation}.{Name}.{Id} is ready", val.operation, val.args.EntityName, val.args.RecID);
                    }

                    // A ready ref whose record the running transaction touches waits for
                    // EndTransaction's pulse, and is then checked again by StillNeedProcess.
                    if (ready && transactionActive && updating != null)
                    {
                        if (updating.TryGetValue(val.args.EntityName, out var affectedIds) && affectedIds.Contains(val.args.RecID))
                        {
                            Log.LogTrace("{Name}.{Id} waits for transaction {TransactionId} ready", val.args.EntityName, val.args.RecID, transactionID);

                            while (!Monitor.Wait(queueRefs))
                            {

                            }


                            Log.LogTrace("{Name}.{Id} continues after transaction {TransactionId} has finished", val.args.EntityName, val.args.RecID, transactionID);
                        }
                    }



                    if (ready && val.StillNeedProcess())
                    {
                        current_process = val;

                        // With the lookup entry removed, the next Put for this record creates and
                        // enqueues a fresh ref.
                        if (queueRefs.TryGetValue(val.args.EntityName, out var pending))
                        {
                            pending.Remove(val.args.RecID);
                        }
                        return val;
                    }

                    if (ready)
                    {
                        Log.LogDebug("{Operation}.{Name}.{Id} became not ready", val.operation, val.args.EntityName, val.args.RecID);
                    }
                }
            }
        }

        return null;
    }

    public void Dispose()
    {
        this.theQueue.Dispose();
    }
}
