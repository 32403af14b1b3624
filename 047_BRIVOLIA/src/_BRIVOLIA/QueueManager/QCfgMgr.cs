/*
 * Passes the phone system's configuration and change notifications on to the queue manager. The
 * handlers attached in Subscribe sort each record by entity name. DN changes and registration
 * flips are buffered under locks and flushed later by a scheduled task. Call connections and queue
 * statistics records go straight to the calls manager. Configuration-server insert or delete
 * starts an immediate task. DN flushes go to callbacks set by MonitorDNCfg, or else raise
 * OnDnUpdateNotProcessed, and registration flushes go to callbacks from MonitorRegistration. The
 * other methods read global, tenant and queue parameters with fallbacks, list queues and run
 * commands, turning failures into defaults or false.
 */
using System;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;
using System.Linq;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.ExtensionUtils;
using System.Collections.Concurrent;

namespace _BRIVOLIA.QueueManager
{
    // class for configuration
    public class QCfgMgr : IQCfgMgr
    {
        // system event log source
        public const string SysEvtSource = "Queue Manager";

        private readonly IPhoneSystem dp;
        private readonly IScheduler dq;
        private readonly IGlobals dr;
        private readonly IOmCallsManager ds;
        private readonly Microsoft.Extensions.Logging.ILogger<QCfgMgr> dt;

        public QCfgMgr(IPhoneSystem ps, IScheduler scheduler, IGlobals globals, IOmCallsManager omCallsManager, Microsoft.Extensions.Logging.ILogger<QCfgMgr> logger)
        {
            dp = ps;
            dq = scheduler;
            dr = globals;
            ds = omCallsManager;
            dt = logger;
        }




        public bool Initialize()
        {
            // The object returned by InitializeStatistics is disposed through its disposer at
            // once, and the method always reports success.
            using (dp.InitializeStatistics().GetDisposer())
            {
            }

            return true;
        }

        public void Subscribe()
        {
            dp.Inserted += Root_Inserted;
            dp.Deleted += Root_Deleted;
            dp.Updated += Root_Updated;
        }

        public void Stop()
        {
            // Any exception from detaching the three handlers is ignored. Only the DN callbacks
            // are then dropped; registration subscriptions stay in _reg_nots.
            try
            {
                dp.Inserted -= Root_Inserted;
                dp.Deleted -= Root_Deleted;
                dp.Updated -= Root_Updated;
            }
            catch { }

            lock (mon_dn_callbacks_)
            {
                mon_dn_callbacks_.Clear();
            }
        }

        // invoke custom pbx command
        public bool InvokePBXCommand(string cmd, Dictionary<string, string> cmd_args)
        {
            // Returns true only when the command runs without throwing. A rejection
            // (OperationFailed) is logged at trace level and any other exception is logged in
            // full; both give false.
            try
            {
                dp.InvokeCommand(cmd, cmd_args);
                return true;
            }
            catch (OperationFailed)
            {
                dt.LogTrace("Invoked command '{Value}' was rejected on PBX", cmd);
            }
            catch (Exception e)
            {
                LogMessages.Exception(dt, "InvokePBXCommand", e);
            }

            return false;
        }

        public int GetGlobalParamInt(string param_name, int def_val)
        {
            string param_val = null;

            // Falls back to def_val when the lookup throws, returns null or the text is not an
            // int. For "42" it returns 42; for "abc" or "4.5" it returns def_val.
            try
            {
                param_val = dp.GetParameterValue(param_name);
            }
            catch (Exception e)
            {
                LogMessages.Exception(dt, "Cfg.GetParameterInt", e);
            }

            if (param_val == null)
                return def_val;

            int val = def_val;
            if (!int.TryParse(param_val, out val))
                return def_val;

            return val;
        }

        // get tenant parameter value as int
        public int GetTenantParamInt(string param_name, int def_val)
        {
            string param_val = null;

            try
            {
                // The tenant object is disposed as soon as the value is read. Parsing and fallback
                // then follow the same rules as GetGlobalParamInt.
                using var t = dp.GetTenant();
                param_val = t.GetPropertyValue(param_name);
            }
            catch (Exception e)
            {
                LogMessages.Exception(dt, "Cfg.GetParameterInt", e);
            }

            if (param_val == null)
                return def_val;

            int val = def_val;
            if (!int.TryParse(param_val, out val))
                return def_val;

            return val;
        }

        public string GetQCfgParam(Queue q, string name, string def_val)
        {
            // Only a null property value gives def_val; any non-null string is returned as it is.
            return q.GetPropertyValue(name) ?? def_val;
        }

        // return list of active q configurations
        public Queue[] GetQCfgs()
        {
            // Any exception while fetching queues gives an empty array, so callers always receive
            // a non-null array.
            try
            {
                return dp.GetQueues();
            }
            catch { }

            return [];
        }

        public void RemoveMonitorDNCfg(int dnid)
        {
            lock (mon_dn_callbacks_)
            {
                mon_dn_callbacks_.Remove(dnid);
            }
        }

        // monitor dn changes
        public void MonitorDNCfg(int dnid, Action<Misc.Record_Action, int> callback)
        {
            // Works as an upsert: a second call for the same dnid replaces the earlier callback,
            // so each DN has at most one.
            lock (mon_dn_callbacks_)
            {
                if (mon_dn_callbacks_.TryGetValue(dnid, out var func))
                {
                    mon_dn_callbacks_[dnid] = callback;
                    return;
                }
                mon_dn_callbacks_.Add(dnid, callback);
            }
        }

        // monitor registration changes
        public void MonitorRegistration(DN dn, Action<bool> func)
        {
            lock (_reg_nots)
            {
                // An existing subscription is reused, with its callback replaced and its stored
                // state reset to the DN's current IsRegistered. Enqueue reports a change only
                // against this stored state, so a DN already registered when subscribed gives no
                // event until it unregisters.
                if (!_reg_nots.TryGetValue(dn.ID, out var reg_not))
                {
                    reg_not = new RegStateChangeSubscription();
                    _reg_nots.Add(dn.ID, reg_not);
                }

                reg_not.Func = func;
                reg_not.IsRegistered = dn.IsRegistered;
            }
        }

        public bool IsCCE()
        {
            // this is CCE
            return true;
        }


        #region Switchboard notifications
        /// <summary>
        /// Pending DN notifications keyed by record ID. A newer notification for the same record
        /// overwrites the older one, so only the last action before the flush is delivered.
        /// </summary>
        private readonly Dictionary<int, OMNotificationRecord> _dn_nots = new();
        /// <summary>
        /// Non-null while a ProcessDNCfgChanges run is scheduled, which keeps a burst of
        /// notifications to one scheduled flush.
        /// </summary>
        private ScheduledTask _scht_dn_update;

        #region RegStateNotifications
        /// <summary>
        /// Per-DN registration subscriptions, each holding a callback and the last registration
        /// state seen. Its lock also guards _reg_events and _scht_reg_chgd.
        /// </summary>
        private readonly Dictionary<int, RegStateChangeSubscription> _reg_nots = new();
        /// <summary>
        /// Registration changes waiting for delivery, kept in arrival order and not merged. A DN
        /// that unregisters and registers again before the flush gives two events.
        /// </summary>
        private readonly List<RegStateChangeEvent> _reg_events = new();
        private ScheduledTask _scht_reg_chgd;
        #endregion

        private void Root_Inserted(object sender, NotificationEventArgs e)
        {
            Enqueue(Misc.Record_Action.Insert, e);
        }

        private void Root_Updated(object sender, NotificationEventArgs e)
        {
            Enqueue(Misc.Record_Action.Update, e);
        }

        private void Root_Deleted(object sender, NotificationEventArgs e)
        {
            Enqueue(Misc.Record_Action.Delete, e);
        }

        // enqueue switchboard notifications and process later in ProcessDNCfgChanges
        // this method is called from notifications thread -> apply changes as fast as we can
        private void Enqueue(Misc.Record_Action act, NotificationEventArgs e)
        {
            // Every branch is wrapped, so a bad record is logged and does not escape into the
            // notification thread. An example is a statistics entity whose ConfObject fails the
            // Statistics cast.
            try
            {
                switch (e.EntityName)
                {
                    case "DN":
                        lock (_dn_nots)
                        {
                            // Example: an Insert and then an Update of record 7 before the flush
                            // leave only the Update for 7 in the dictionary.
                            _dn_nots[e.RecID] = new OMNotificationRecord(act, e);

                            // start transaction
                            if (_scht_dn_update == null)
                            {
                                // Scheduled once per batch with a delay of 10. Later notifications
                                // join the same batch until ProcessDNCfgChanges clears the task
                                // field.
                                _scht_dn_update = dq.ScheduleTaskIn(ProcessDNCfgChanges, 10);
                            }
                        }
                        break;

                    case "REGISTRATION":
                        {
                            // A registration record is handled only when it carries a DN that was
                            // subscribed through MonitorRegistration and whose state differs from
                            // the stored one.
                            if (e.ConfObject is not DN dn)
                                return;
                            lock (_reg_nots)
                            {
                                // process event only when registration changed
                                if (!_reg_nots.TryGetValue(dn.ID, out var reg_not))
                                    return;

                                if (reg_not.IsRegistered == dn.IsRegistered)
                                    return;

                                // The new state is stored before queuing, so repeated
                                // notifications with the same state are dropped.
                                reg_not.IsRegistered = dn.IsRegistered;
                            }

                            // The event is built outside the lock. The lock is then taken again to
                            // queue it and start the flush task, in the same way as DN changes.
                            var reg_evt = new RegStateChangeEvent
                            {
                                DN_id = dn.ID,
                                IsRegistered = dn.IsRegistered
                            };

                            lock (_reg_nots)
                            {
                                _reg_events.Add(reg_evt);
                                // start transaction
                                if (_scht_reg_chgd == null)
                                {
                                    _scht_reg_chgd = dq.ScheduleTaskIn(ProcessRegistrationChanges, 10);
                                }
                            }
                        }
                        break;

                    #region ActiveConnection
                    case "CONNECTION":
                        if (e.ConfObject is not ActiveConnection connection)
                            break;

                        // Connection changes skip batching and reach the calls manager
                        // synchronously on the notification thread, in the order received.
                        switch (act)
                        {
                            case Misc.Record_Action.Insert:
                                ds.OnInsertConnection(connection);
                                break;
                            case Misc.Record_Action.Update:
                                ds.OnUpdateConnection(connection);
                                break;
                            case Misc.Record_Action.Delete:
                                ds.OnDeleteConnection(connection);
                                break;
                        }
                        break;
                    #endregion

                    #region S_QCALLDIALOG
                    case "S_QCALLDIALOG":
                        // Forwarded unbatched together with the action, like connection changes;
                        // the direct cast expects a Statistics object.
                        ds.SqcallDialogChanged((Statistics)e.ConfObject, act);
                        break;
                    #endregion

                    #region S_QCALLBACK
                    case "S_QCALLBACK":
                        ds.SqcallbackChanged((Statistics)e.ConfObject, act);
                        break;
                    #endregion

                    #region Parameter
                    // ignore parameter record deletion, 
                    case "PARAMETER":
                        if (e.ConfObject is not Parameter par || string.IsNullOrEmpty(par.Name))
                            break;

                        switch (act)
                        {
                            // currently we do not support global parameters change
                            // ignored
                            case Misc.Record_Action.Insert:
                            case Misc.Record_Action.Update:
                                break;
                        }
                        break;
                    #endregion

                    #region Solidcp
                    // monitor solidcp connection
                    case "CFGSERVER":
                        // Update records are ignored. The handlers run as immediate scheduler
                        // tasks rather than on the notification thread.
                        switch (act)
                        {
                            case Misc.Record_Action.Insert:
                                dq.AddImmediateTask(ProcessCfgServerConnected);
                                break;

                            case Misc.Record_Action.Delete:
                                dq.AddImmediateTask(ProcessCfgServerLost);
                                break;
                        }
                        break;
                        #endregion
                }
            }
            catch (Exception ex)
            {
                // The log entry names the entity, record ID and object, so the failing
                // notification can be identified.
                LogMessages.Exception(dt, $"Enqueue. NotificationEventArgs: {e.EntityName}.{e.RecID} - {e.ConfObject}", ex);
            }
        }

        private void ProcessCfgServerLost()
        {
            LogMessages.FailedToConnectOM(dt, "Connection to configuration server is lost");
        }

        void ProcessCfgServerConnected()
        {
            LogMessages.CfgServerRestored(dt);

            // Once the configuration server is back, every queue from the globals object
            // reinitialises its statistics.
            var queues = dr.GetAllQueues();
            foreach (var q in queues)
            {
                q.ReinitStatistics();
            }
        }

        // process queued switchboard notifications
        private void ProcessDNCfgChanges()
        {
            List<OMNotificationRecord> dn_list;

            lock (_dn_nots)
            {
                // Cleared inside the same lock that takes the pending records. Any notification
                // arriving after the snapshot therefore schedules a new flush instead of being
                // left unprocessed.
                _scht_dn_update = null;

                dn_list = new List<OMNotificationRecord>(_dn_nots.Values);
                _dn_nots.Clear();
            }

            foreach (var rec in dn_list)
            {
                // Only DN objects are dispatched; records with any other ConfObject are dropped
                // with no callback or event.
                switch (rec.ConfObject)
                {
                    case DN dn:
                        LogMessages.DNCfgChanged(dt, rec.RecID, rec.Action, dn.Number);

                        lock (mon_dn_callbacks_)
                        {
                            // The callback runs while the callbacks lock is held, so MonitorDNCfg
                            // and RemoveMonitorDNCfg on other threads wait until it returns. The
                            // continue skips the unprocessed event for handled DNs.
                            if (mon_dn_callbacks_.TryGetValue(dn.ID, out var func))
                            {
                                func(rec.Action, dn.ID);
                                continue;
                            }
                        }

                        // Raised only for DNs with no registered callback; with no handler
                        // attached, the record is discarded.
                        OnDnUpdateNotProcessed?.Invoke(rec);
                        break;
                }
            }
        }

        #region Subscriptions
        /// <summary>
        /// Callbacks by DN ID, guarded by locking this dictionary itself.
        /// </summary>
        private readonly Dictionary<int, Action<Misc.Record_Action, int>> mon_dn_callbacks_ = new();

        public event Action<OMNotificationRecord> OnDnUpdateNotProcessed;
        #endregion

        private void ProcessRegistrationChanges()
        {
            List<RegStateChangeEvent> reg_evts;

            lock (_reg_nots)
            {
                // Reset under the lock before the copy, as in ProcessDNCfgChanges, so events
                // arriving later start a new flush.
                _scht_reg_chgd = null;

                reg_evts = new List<RegStateChangeEvent>(_reg_events);
                _reg_events.Clear();
            }

            foreach (var evt in reg_evts)
            {
                lock (_reg_nots)
                {
                    // The subscription is looked up at delivery time. The event goes to whichever
                    // callback is current when the flush runs, and is skipped if that callback is
                    // null.
                    if (!_reg_nots.TryGetValue(evt.DN_id, out var cb)
                        || cb.Func == null)
                        continue;

                    // Invoked inside the _reg_nots lock, so the registration branch of Enqueue
                    // waits until the callback returns.
                    cb.Func(evt.IsRegistered);
                }
            }
        }

        #endregion
    }

}
