/*
 * Keeps an in-memory map of calls waiting in queues, keyed by the queue-side connection ID, and
 * keeps it in step with connection insert, update and delete events and with two kinds of
 * statistics records. UpdateOrInsert is the shared path for inserts and updates. There, queue
 * connections carrying a ticket become IncomingCall entries or are diverted by the queue's
 * time-based override, and connections carrying a requested target ID are passed to the polling
 * call they belong to. Callback statistics are matched to calls by ticket, and dialog statistics
 * by SIP dialog set ID. Init rebuilds both the map and the stored callback statistics from the
 * current system state, and the event handlers keep them current afterwards.
 */
using _BRIVOLIA.QueueManager.Misc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace _BRIVOLIA.QueueManager
{
    public class OmCallsManager : IOmCallsManager
    {
        readonly AllQueueCalls queueCalls;
        readonly ILoggerFactory loggerFactory;
        readonly IPhoneSystem phoneSystem;
        readonly ILogger<OmCallsManager> logger;
        /// <summary>
        /// Keyed by the ActiveConnection.ID of the queue connection. Entries leave through Remove,
        /// through OnDeleteConnection, or through the prompt-routing callback once a diverted call
        /// has been routed.
        /// </summary>
        readonly ConcurrentDictionary<int, IncomingCall> _incomingToQueue;
        /// <summary>
        /// Callback statistics records keyed by record name, which is compared against call
        /// tickets.
        /// </summary>
        readonly Dictionary<string, Statistics> _storedStats;

        public OmCallsManager(AllQueueCalls queueCalls, ILoggerFactory loggerFactory, IPhoneSystem phoneSystem)
        {
            this.queueCalls = queueCalls;
            this.loggerFactory = loggerFactory;
            this.phoneSystem = phoneSystem;
            logger = this.loggerFactory.CreateLogger<OmCallsManager>();
            _incomingToQueue = new ConcurrentDictionary<int, IncomingCall>();
            _storedStats = new Dictionary<string, Statistics>();
        }

        public void Init()
        {
            var dlgStats = phoneSystem.InitializeStatistics("S_QCALLBACK");
            // Snapshot of every queue's active connections, taken before the orphan cleanup and
            // replayed into the map afterwards.
            var activeConnections = new List<ActiveConnection>();
            foreach (var q in phoneSystem.GetQueues())
            {
                foreach (var ac in q.GetActiveConnections())
                {
                    activeConnections.Add(ac);
                }
            }
            // Ownerless records that already carry a final "success" or "failure" result are
            // deleted outright. Any other ownerless record is kept under its name, where
            // SqcallbackChanged and GetStoredStats can find it later.
            foreach (var orphan in dlgStats.Where(x => string.IsNullOrEmpty(x["pv_owner"])))//it's possible that amqm crashed while removing temporary callback statistics object
            {
                if (orphan["result"] == "success")
                {
                    orphan.Delete();
                }
                else if (orphan["result"] == "failure")
                {
                    orphan.Delete();
                }
                else
                {
                    _storedStats[orphan.GetName()] = orphan; //store to use them in case of future 'queue-based-on-call-type' feature
                }
            }
            // The using declaration disposes the returned disposer when Init returns, including
            // after the caught exception.
            using var dlgInitStats = phoneSystem.InitializeStatistics("S_QCALLDIALOG").GetDisposer();
            try
            {
                // Connections are replayed in ticket order through the same path used for live
                // inserts. An exception from any one of them skips the remaining connections and
                // the dialog replay, and is only logged.
                foreach (var ac in activeConnections.OrderBy(x => x["public_qticket"]))
                {
                    UpdateOrInsert(ac);
                }
                // Each existing dialog record is fed in as an Update, so calls created just above
                // pick up their current dialog state by SIP dialog set ID.
                foreach (var dlgStat in dlgInitStats)
                {
                    SqcallDialogChanged(dlgStat, Record_Action.Update);
                }
            }
            catch (Exception ex)
            {
                LogMessages.Exception(logger, "OmCallsManager.Init()", ex);
            }
        }
        public void PrintReport()
        {
            var r = new StringBuilder();
            r.AppendLine($"OmCallsManager number of calls: {_incomingToQueue.Count}");
            foreach (var q in _incomingToQueue)
            {
                r.AppendLine($"   {q.Value}");
            }
            logger.LogTrace("{Report}", r);
            logger.LogTrace("OmCallsManager number of CB stats: {Count}", _storedStats.Count);
        }
        /// <summary>
        /// Delete notifications and records with a non-empty pv_owner are ignored. For a final
        /// result, the first call whose ticket equals the record name has its queue call notified,
        /// with pv_callinfo copied into InfoBeforeCallback first. Any other result stores the
        /// latest record and, for a callback call, refreshes its callback info.
        /// </summary>
        public void SqcallbackChanged(Statistics stat, Record_Action act)
        {
            if (act != Record_Action.Delete && string.IsNullOrEmpty(stat["pv_owner"]))
            {
                if (stat["result"] == "success" || stat["result"] == "failure")
                {
                    var inc = GetIncomingCallByTicket(stat.GetName()).FirstOrDefault();
                    if (inc != null)
                    {
                        var q = queueCalls.FindByQCID(inc.CallGUID);
                        if (q != null)
                        {
                            q.InfoBeforeCallback = stat["pv_callinfo"];
                            if (stat["result"] == "success")
                            {
                                q.OnCallbackSuccess();
                            }
                            else
                            {
                                q.OnCallbackFailed();
                            }
                        }
                    }
                    // Runs whether or not a matching call or queue call was found, so a final
                    // result is acted on once and never kept in the store.
                    _storedStats.Remove(stat.GetName());
                    stat.Delete();
                }
                else
                {
                    _storedStats[stat.GetName()] = stat;
                    var inc = GetIncomingCallByTicket(stat.GetName()).FirstOrDefault();
                    if (inc?.IsCallBack == true)
                    {
                        inc?.UpdateCallbackInfo(stat);
                        inc?.UpdateInfo();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no record is stored under the ticket.
        /// </summary>
        public Statistics GetStoredStats(string ticket)
        {
            _storedStats.TryGetValue(ticket, out var result);
            return result;
        }
        /// <summary>
        /// Removing an absent ticket does nothing.
        /// </summary>
        public void ForgetStoredStats(string ticket)
        {
            _storedStats.Remove(ticket);
        }

        public event Action<IncomingCall> OnNewCall;

        /// <summary>
        /// Lazy query over the live concurrent dictionary, evaluated only when enumerated; it can
        /// yield more than one entry.
        /// </summary>
        public IEnumerable<IncomingCall> GetIncomingCallByCallId(int callid)
        {
            return from x in _incomingToQueue where x.Value.Connection.CallID == callid select x.Value;
        }

        /// <summary>
        /// Looks up by the map's key, the connection ID, and returns null when absent.
        /// </summary>
        internal IncomingCall GetIncomingCallById(int acId)
        {
            _incomingToQueue.TryGetValue(acId, out var call);
            return call;
        }
        public IEnumerable<IncomingCall> GetIncomingCallByTicket(string ticketId)
        {
            return from x in _incomingToQueue where x.Value.TicketId == ticketId select x.Value;
        }

        /// <summary>
        /// Handles both new and changed connections. Whichever branch returns, and even if one
        /// throws, the finally block refreshes the info of every tracked call sharing the
        /// connection's call ID.
        /// </summary>
        private void UpdateOrInsert(ActiveConnection ac)
        {
            try
            {
                if (ac.DN is Queue q)
                {
                    // Only queue connections with a non-empty public_qticket are tracked; any
                    // other queue connection is left alone apart from the final refresh.
                    var ticket = ac["public_qticket"];
                    if (!string.IsNullOrEmpty(ticket))
                    {
                        // The time-based override is evaluated only when the connection is not yet
                        // tracked, so later updates never reroute a tracked call.
                        if (!_incomingToQueue.TryGetValue(ac.ID, out var call))
                        {
                            //check if call should be routed to different dn at the office hours
                            var timeBasedRedirection = q.GetTimeDestinationOverride(logger, out var reason);
                            logger.LogTrace("Proceed to {Destination} at {Reason}", timeBasedRedirection, reason);

                            // Diverted calls are handled on a background task and this method
                            // returns at once, so they never raise OnNewCall or notify a queue
                            // call.
                            if (timeBasedRedirection.To != DestinationType.ProceedWithNoExceptions)
                            {
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {

                                        // Each divert reason selects its own prompt file and
                                        // enabled flag; any other reason yields no prompt, so the
                                        // call is routed directly.
                                        var reason_destinationPrompt = reason switch
                                        {
                                            CallControlAPI.DivertReason.NightTime => (q.OutOfOfficeHoursRoutePrompt, q.OutOfOfficeHoursRoutePromptEnabled),
                                            CallControlAPI.DivertReason.OfficeTime => (q.OfficeHoursRoutePrompt, q.OfficeHoursRoutePromptEnabled),
                                            CallControlAPI.DivertReason.BreakTime => (q.BreakTimeRoutePrompt, q.BreakTimeRoutePromptEnabled),
                                            CallControlAPI.DivertReason.Holiday => (q.HolidaysRoutePrompt, q.HolidaysRoutePromptEnabled),
                                            _ => ((string)null, false)
                                        };

                                        if (reason_destinationPrompt.Item2 && !string.IsNullOrEmpty(reason_destinationPrompt.Item1))
                                        {
                                            logger.LogTrace("Playing prompt '{Value}' and route call to {Destination} at {Reason}", reason_destinationPrompt.Item1, timeBasedRedirection, reason);

                                            // Runs after the prompt finishes. It starts music and
                                            // routes to the override destination, drops the
                                            // connection if routing throws, and always removes the
                                            // map entry.
                                            async void WaitFcn(IncomingCall x, int y)
                                            {
                                                SOLLAVEX.PBXAPI.CallControlResult result;
                                                try
                                                {
                                                    call.PlayMusic();
                                                    result = await SOLLAVEX.PBXAPI.CallControlAPI.RouteToAsync(ac, timeBasedRedirection);
                                                    logger.LogTrace("{Result}", result);
                                                }
                                                catch
                                                {
                                                    try
                                                    {
                                                        ac.Drop();
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                                finally
                                                {
                                                    _incomingToQueue.TryRemove(ac.ID, out _);
                                                }
                                            }

                                            // The call is tracked before the prompt plays, so
                                            // WaitFcn can remove it afterwards. If a concurrent
                                            // event already added this connection ID, the task
                                            // leaves that call alone and plays nothing.
                                            call = new IncomingCall(loggerFactory, phoneSystem, this, ac, ticket, true);
                                            if (_incomingToQueue.TryAdd(ac.ID, call))
                                            {
                                                call.OnAudioPlayed += WaitFcn;
                                                call.PlayForeground(1, "Empty.wav", reason_destinationPrompt.Item1);
                                            }
                                            else
                                            {
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            logger.LogTrace("Diverting call to {Value} at {Reason}", timeBasedRedirection, reason);

                                            // Without a prompt, the connection is routed at once
                                            // and never added to the map.
                                            var result = await CallControlAPI.RouteToAsync(ac, timeBasedRedirection);
                                            logger.LogTrace("{Result}", result);
                                        }
                                    }
                                    catch
                                    {
                                        // Any failure while choosing or starting the route drops
                                        // the connection; errors from the drop itself are
                                        // swallowed.
                                        try
                                        {
                                            ac.Drop();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                });
                                return;
                            }

                            // The new call is added to the map and announced through OnNewCall.
                            // The matching queue call is then notified, unless the call is DNA.
                            call = new IncomingCall(loggerFactory, phoneSystem, this, ac, ticket);
                            if (_incomingToQueue.TryAdd(ac.ID, call))
                            {
                                OnNewCall?.Invoke(call);
                                if (call.IsDNA)
                                {
                                    return;
                                }
                                queueCalls.FindByQCID(call.CallGUID)?.OnNewQCall();
                            }
                            else
                            {
                                // TryAdd fails only when a concurrent event added the same
                                // connection ID first; that existing call is fetched and updated
                                // instead.
                                _incomingToQueue.TryGetValue(ac.ID, out call);
                            }
                        }
                        // Runs for both new and already tracked calls, so every event applies the
                        // connection's latest state.
                        call?.Update(ac);
                    }
                    return;
                }

                var targetId = ac["requested-target-id"];
                // The first tracked call that owns a polling call with this target ID receives the
                // update.
                if (!string.IsNullOrEmpty(targetId))//it should be a polling call
                {
                    bool hasCall = false;
                    foreach (var c in _incomingToQueue)
                    {
                        var pc = c.Value.GetPollingCallById(targetId);
                        if (pc != null)
                        {
                            hasCall = true;
                            pc.Update(ac);
                            break;
                        }
                    }
                    // A connected connection with no matching polling call is treated as a pickup.
                    // The first non-DNA tracked call with the same call ID gets a new
                    // PollingOmCall and a pickup event.
                    if (!hasCall && ac.Status == ConnectionStatus.Connected)//dual ringing pickup
                    {
                        var s = _incomingToQueue.FirstOrDefault(x => !x.Value.IsDNA && x.Value.CallID == ac.CallID);
                        if (s.Value != null)
                        {
                            new PollingOmCall(loggerFactory, s.Value, phoneSystem, ac).Update(ac);
                            s.Value.FirePickUp(ac);
                        }
                    }
                }
            }
            finally
            {
                foreach (var c in _incomingToQueue.Where(x => x.Value.CallID == ac.CallID))
                {
                    c.Value?.UpdateInfo();
                }
            }
        }
        public void OnInsertConnection(ActiveConnection ac) => UpdateOrInsert(ac);
        public void OnUpdateConnection(ActiveConnection ac) => UpdateOrInsert(ac);
        /// <summary>
        /// A ticket connection is removed only when call.Delete returns true. The final loop
        /// retries calls that share the call ID when nothing was deleted above and _deleteReceived
        /// is set. For example, a polling delete with no matching polling call leaves result false,
        /// so a queue call on that call ID that has _deleteReceived set is deleted there.
        /// </summary>
        public void OnDeleteConnection(ActiveConnection ac)
        {
            var ticket = ac["public_qticket"];
            bool result = false;
            if (!string.IsNullOrEmpty(ticket))
            {
                if (_incomingToQueue.TryGetValue(ac.ID, out var call))
                {
                    if (call.Delete(ac))
                    {
                        result = true;
                        _incomingToQueue.TryRemove(ac.ID, out _);
                    }
                    else
                    {
                        logger.LogTrace("call.Delete({Value}) returns false", call);
                    }
                }
            }
            else
            {
                var targetId = ac["requested-target-id"];
                if (!string.IsNullOrEmpty(targetId))//it should be a polling call
                {
                    foreach (var c in _incomingToQueue)
                    {
                        var pc = c.Value.GetPollingCallById(targetId);
                        if (pc != null)
                        {
                            result = true;
                            pc.Delete(ac);
                            break;
                        }
                    }
                    if (!result)
                    {
                        logger.LogTrace("Cannot find polling call marked as {Value}", targetId);
                    }
                }
            }
            foreach (var c in _incomingToQueue.Where(x => x.Value.CallID == ac.CallID))
            {
                if (c.Value != null)
                {
                    c.Value.UpdateInfo();
                    if (!result && c.Value._deleteReceived)
                    {
                        if (c.Value.Delete(ac))
                        {
                            // Removed under the call's own connection ID, which can differ from
                            // the connection being deleted.
                            _incomingToQueue.TryRemove(c.Value.Connection.ID, out _);
                        }
                        else
                        {
                            logger.LogTrace("call.Delete({Value}) returns false", c.Value);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Notifies the queue call only when the entry was actually present, so removing the same
        /// call twice notifies once.
        /// </summary>
        public void Remove(IncomingCall call)
        {
            logger.LogTrace("OmCallsManager.Remove({Data})", call);
            if (_incomingToQueue.TryRemove(call.Connection.ID, out var _))
            {
                queueCalls.FindByQCID(call.CallGUID)?.OnCallRemoved();
            }
        }

        /// <summary>
        /// The record name is compared with each call's SipDialogSetId, and only the first match
        /// gets the record. A record with no match is ignored.
        /// </summary>
        public void SqcallDialogChanged(Statistics confObject, Record_Action act)
        {
            logger.LogTrace("SqcallDialogChanged(act={Act}, confObject={Object})", act, confObject);
            var sipDlgId = confObject.GetName();
            _incomingToQueue.FirstOrDefault(x => x.Value.SipDialogSetId == sipDlgId).Value?.ProcessStatistics(confObject, act);
        }
    }
}
