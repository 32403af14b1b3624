/*
 * Keeps one entity's list of active call connections in step with connection events and returns
 * only the part that changed. UpdateCalls first checks whether a connection belongs to the entity,
 * then removes or upserts it in the given LocalConnections. When the call's state is not known
 * yet, it records the connection id in notregistered so the connection can be added once the state
 * arrives. Every event whose call state is known also refreshes the entity's other connections of
 * that call and retries the pending ones.
 */
using MyPhone.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;

using MyPhoneServer;
using MyPhoneServer.Common;
using Microsoft.Extensions.Logging;
using static MyPhoneServer.CallStorage;
using System.Collections.Concurrent;

namespace MyPhone.Notifications
{
    /// <summary>
    /// The pending map lives in the instance, so pending connections are resolved only when all
    /// events for one collection go through the same updater.
    /// </summary>
    public class BaseCallUpdater
    {
        static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.BaseCallUpdater");

        /// <summary>
        /// calls may arrive in wrong order, so that we can't execute a connection update before a call state
        /// also a need to keep an eye on connections that have arrived before OMCalls
        /// </summary>
        readonly Dictionary<int, HashSet<int>> notregistered = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// Returns the changes to send, or null when nothing changed, and a null ac returns null at
        /// once without touching anything. A connection counts for the entity when either its DN id
        /// or its OnBehalfOf id equals Id. Connections that don't match are not stored, but their
        /// call still triggers the refresh further down.
        /// </summary>
        internal LocalConnections UpdateCalls(
            Operation op, ActiveConnection ac, LocalConnections CallCollection, 
            int Id, // comes from an outer source, like DN or OnBehalfOf
            string ItemStr, Func<ActiveConnection,bool> Exclude = null)
        {
            if (ac == null) return null;

            LocalConnections increment = null;

            string before = "";
            // The snapshot is built only when trace logging is on, because joining all items costs
            // time on every event.
            if (Log.IsEnabled(LogLevel.Trace)) before = string.Join("\n    ", CallCollection.Items);

            var theCall = CallStorage.GetCallState(ac.CallID);

            if (ac.DN?.ID == Id || ac.OnBehalfOf?.ID == Id)
            {
                // This is true when Exclude is null or returns false. An excluded connection goes
                // to the else branch and is treated as a removal.
                if ((Exclude != null && Exclude(ac)) == false)
                {
                    // A deletion is applied even when the call state is unknown.
                    if (op == Operation.Deleted)
                    {
                        increment = CallCollection.Remove(ac.ID);
                        if (notregistered.TryGetValue(ac.CallID, out var pending))
                        {
                            pending.Remove(ac.ID);
                            if (pending.Count == 0) notregistered.Remove(ac.CallID);
                        }
                    }
                    else if (theCall != null && theCall.Participants.Contains(Id))
                    {
                        // this processing might be postponed until Op.Upsert of OMCaller
                        if (notregistered.TryGetValue(ac.CallID, out var nr) && nr.Remove(ac.ID))
                            Log.LogTrace("C:{CallId}.{Id} on {Item} has been handled. {Count} unhandled connections left",
                                ac.CallID, ac.ID, ItemStr, nr.Count);

                        // Only a connection whose call state is known and lists Id as a
                        // participant is upserted, and its pending mark is cleared first.
                        increment = CallCollection.Upsert(new LocalConnection(theCall, ac));
                    }
                    else
                    {
                        // a case where a connection come earlier than a state.. keep ID to resolve the missing data later 
                        if (notregistered.TryGetValue(ac.CallID, out var nr))
                        {
                            // The id waits here under its call id, and a later event for the same
                            // call retries it.
                            nr.Add(ac.ID);
                        }
                        else
                        {
                            nr = notregistered[ac.CallID] = new HashSet<int>() { ac.ID };
                        }
                        Log.LogTrace("Call state is unknown. {Item} skips Upsert for the C:{CallId}.{Id}. {Count} unhandled connection(s) left", 
                            ItemStr, ac.CallID, ac.ID, nr.Count);
                    }
                }
                else
                {
                    // source has to exclude this connection from the results
                    increment = CallCollection.Remove(ac.ID);
                    // clean obsolete update
                    if (notregistered.TryGetValue(ac.CallID, out var nr))
                    {
                        // Dropping an empty set keeps the map from holding calls that have nothing
                        // pending.
                        nr.Remove(ac.ID);
                        if (nr.Count == 0) notregistered.Remove(ac.CallID);
                    }
                }
            }

            // a case where a connection changes its status from STATE_UNKNOWN to something, and 
            // a Call state handler could not find this new connection though it is part of the Call
            if (theCall != null)
            {
                // Example: the collection holds connections 7 and 8 of call 3, and the event is
                // for 7. Connection 8 is read again from CallStorage and upserted, so a change out
                // of UnknownState that was missed still shows up. Connections no longer in
                // CallStorage or still in UnknownState are skipped.
                var extra = CallCollection.Upsert(
                    CallCollection.Items
                    .Where(x => (theCall.ID == x.CallId && x.Id != null && x.Id != ac.ID))
                    .Select(x => CallStorage.GetActiveConnection(x.Id.Value))
                    .OfType<ActiveConnection>()
                    .Select(x => new LocalConnection(theCall, x))
                    .Where(x => x.State != LocalConnectionState.UnknownState).ToArray());
                // The first non-null part becomes the result, and later parts are appended to its
                // Items.
                if (increment == null)
                {
                    increment = extra;
                } else if (extra != null)
                {
                    increment.Items.AddRange(extra.Items);
                }

                // Pending ids of this call are retried now that its state exists, whether or not
                // this event matched Id.
                if (notregistered.TryGetValue(ac.CallID, out var set))
                {
                    if (Log.IsEnabled(LogLevel.Trace))
                    {
                        string list = string.Join(',', set);
                        Log.LogTrace("{Item} has unhandled connections for call {CallId} [{Data}]", 
                        ItemStr, ac.CallID, list);
                    }

                    extra = CallCollection.Upsert(
                        set
                        .Select(x => CallStorage.GetActiveConnection(x))
                        .OfType<ActiveConnection>()
                        .Select(x => new LocalConnection(theCall, x))
                        .Where(x => x.State != LocalConnectionState.UnknownState).ToArray());

                    if (extra != null)
                    {
                        // Only ids present in the upsert result leave the pending set, and the
                        // others wait for a later event of the call.
                        set.ExceptWith(extra.Items.Select(x => x.Id.Value));

                        if (Log.IsEnabled(LogLevel.Trace))
                        {
                            string list = string.Join(',', extra.Items.Select(x => x.Id.Value));
                            string unhandled = string.Join(',', set);
                            Log.LogTrace(
                                "{Item} has processed unhandled connections [{Unhandled}] for call {CallId}. {Count} connection(s) don't require update [{Set}]",
                                ItemStr, list, ac.CallID, set.Count, unhandled);
                        }

                        // all connections has been successfully handled
                        if (set.Count == 0) notregistered.Remove(ac.CallID);
                    }


                    if (increment == null)
                    {
                        increment = extra;
                    }
                    else if (extra != null)
                    {
                        increment.Items.AddRange(extra.Items);
                    }
                }
            }

            // The trace lists the collection before the event, the increment and the collection
            // after, each indented for reading.
            if (increment != null && Log.IsEnabled(LogLevel.Trace))
            {
                var before1 = before.Replace("\n", "\n    ");
                var update1 = string.Join("\n    ", increment.Items).Replace("\n", "\n    ");
                var after = string.Join("\n    ", CallCollection.Items).Replace("\n", "\n    ");

                Log.LogTrace("{A}.WaitingCalls:\nEXISTING\n{B}\nUPDATE:\n{C}\nUPDATED:\n{D}",
                ItemStr, before1, update1, after);
            }

            return increment;
        }
    }
}
