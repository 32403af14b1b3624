/*
 * Tracks one agent extension's state for queue routing and keeps the shared Agent object in step
 * with it. The constructor subscribes to registration changes, and Initialize seeds login state,
 * queue membership and per-queue login flags from the current configuration before subscribing to
 * configuration changes. Both subscriptions lead into OnDNCfgChanged. That handler recomputes the
 * effective login, where a profile's forced status replaces the extension's own, and notifies each
 * queue when a queue's flag flips. It also reschedules itself for when a profile override expires,
 * and through CheckForwarding decides whether the agent is dialled directly, through an outside
 * number, or not at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using SOLLAVEX.Configuration;

using _BRIVOLIA.QueueManager.Misc;

namespace _BRIVOLIA.QueueManager
{
    using Extension = SOLLAVEX.Configuration.Extension;
    /// <summary>
    /// One instance per agent extension; the per-queue flags in _log_stats are read by IsLoggedFor
    /// and written only by Initialize and OnDNCfgChanged.
    /// </summary>
    class QACfgMonitor
    {
        private readonly ILogger<QACfgMonitor> logger;
        private readonly IPhoneSystem phoneSystem;
        private readonly IGlobals globals;
        private readonly IQCfgMgr cfgMgr;
        private readonly IScheduler scheduler;

        private readonly int _agent_uid; //Agent(type QAgent) object is shared between different queues, i.e. UID is permanent
        private readonly string _extn_number; // extension number (only number, without @myphonesystem)
        /// <summary>
        /// Configuration ID of the extension's DN, used to fetch the Extension again on every
        /// update.
        /// </summary>
        private readonly int _iddn;

        /// <summary>
        /// The extension's own queue status as last read; IsLoggedFor gates every queue on it, even
        /// when a profile forces login.
        /// </summary>
        private bool _logged_in = false;
        /// <summary>
        /// Set only by CheckForwarding; true when calls to this agent go to an outside number.
        /// </summary>
        private bool _forward_is_on = false;

        /// <summary>
        /// Returns null when the ID no longer resolves to an Extension; callers wrap the result in
        /// using, so it must not be kept past that block.
        /// </summary>
        internal Extension Extension()
        {
            return phoneSystem.GetByID<DN>(_iddn) as Extension;
        }

        //int qid of queues this login agent is member of
        private HashSet<int> _member_of = new HashSet<int>();
        /// <summary>
        /// After each configuration update its keys match _member_of; a queue with no entry counts
        /// as not logged for.
        /// </summary>
        private readonly Dictionary<int, bool> _log_stats = new Dictionary<int, bool>(); // int qid of queue => is logged for

        /// <summary>
        /// Registration monitoring starts here, before Initialize; a registration event that
        /// arrives first runs the full OnDNCfgChanged update.
        /// </summary>
        public QACfgMonitor(ILogger<QACfgMonitor> logger, IPhoneSystem phoneSystem, IGlobals globals, IQCfgMgr cfgMgr, IScheduler scheduler, int UID, DN dn)
        {
            this.logger = logger;
            this.phoneSystem = phoneSystem;
            this.globals = globals;
            this.cfgMgr = cfgMgr;
            this.scheduler = scheduler;
            _agent_uid = UID;
            _iddn = dn.ID;
            _extn_number = dn.Number;
            cfgMgr.MonitorRegistration(dn, OnRegistrationStateChanged);
        }

        /// <summary>
        /// Seeds state without notifying any queue. If the extension cannot be found, nothing is
        /// seeded and configuration changes are never subscribed.
        /// </summary>
        public void Initialize()
        {
            using (var ext = this.Extension())
            {
                if (ext is null) return;
                _logged_in = ext.QueueStatus == QueueStatusType.qsLoggedIn;
                var logged = _logged_in;

                // The effective profile is the override while one is active, falling back to the
                // regular profile when the override is null. A forced status other than qscNone
                // replaces the extension's own login; for example, an extension that is logged out
                // but has a profile forcing qscLogin is treated as logged in for each queue that
                // is not individually logged out.
                var profile = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
                if (profile == null) profile = ext.CurrentProfile;
                if (profile != null && (FwdProfile.QueueStatusCodeType)profile.ForceQueueStatus != FwdProfile.QueueStatusCodeType.qscNone)
                {
                    logged = (FwdProfile.QueueStatusCodeType)profile.ForceQueueStatus == FwdProfile.QueueStatusCodeType.qscLogin;
                    if (ext.IsOverrideActiveNow)
                    {
                        // Runs Update when the override expires so the forced status is
                        // recomputed; for example, an override ending in 90 s schedules Update in
                        // 90000 ms.
                        var diff = (long)(ext.OverrideExpiresAt - DateTime.UtcNow).TotalMilliseconds;
                        scheduler.ScheduleTaskIn(Update, diff);
                    }
                }

                this.IsPhoneRegistered = ext.IsRegistered;

                _member_of = new HashSet<int>();
                foreach (var qa in ext.QueueMembership)
                {
                    _member_of.Add(qa.Queue.ID);
                    var new_stat = logged;
                    // A queue-level logout always wins over the global or forced login.
                    if (qa.QueueStatus == QueueStatusType.qsLoggedOut) new_stat = false;
                    _log_stats[qa.Queue.ID] = new_stat;
                }

                var agent = globals.Agent(_agent_uid);
                this.CheckForwarding(ext, agent);
            }

            // Subscribed only after the initial state is in place.
            cfgMgr.MonitorDNCfg(_iddn, OnDNCfgChanged);
        }

        /// <summary>
        /// Entry point for scheduled runs at override expiry.
        /// </summary>
        public void Update() => OnDNCfgChanged(Record_Action.Update, _iddn);

        private void OnDNCfgChanged(Record_Action act, int iddn)
        {
            var agent = globals.Agent(_agent_uid);
            if (agent == null) return;

            // A deleted DN removes the shared agent from globals and fires its deletion; no other
            // state here is touched.
            if (act == Record_Action.Delete)
            {
                globals.RemoveAgent(_agent_uid);
                agent.FireDeleted();
                return;
            }

            var ext = this.Extension();
            if (ext is null) return;

            using (ext)
            {
                // When ImportantUpdate reports that nothing relevant changed, only the
                // override-expiry timer is refreshed, and membership, login flags and forwarding
                // keep their previous values.
                if (!agent.ImportantUpdate(ext))
                {
                    if (ext.IsOverrideActiveNow)
                    {
                        if (agent._overrideTask != null)
                            scheduler.CancelScheduledTask(agent._overrideTask);

                        // Clamped to at least 10 ms so an override that has already expired still
                        // triggers a prompt Update; for example, an expiry 2 s ago gives -2000,
                        // which is raised to 10.
                        long diff = Math.Max(10, (long)(ext.OverrideExpiresAt - DateTime.UtcNow).TotalMilliseconds);
                        logger.LogTrace("Rescheduling overrideprofile task on {Duration} ms", diff);
                        agent._overrideTask = scheduler.ScheduleTaskIn(Update, diff);
                    }
                    return;
                }

                PrintExtnCfg(ext, agent);

                IsPhoneRegistered = ext.IsRegistered;
                _logged_in = ext.QueueStatus == QueueStatusType.qsLoggedIn;

                // Queues dropped from membership lose their login flag, so if one is added back
                // later the loop below treats it as new and reports it to the queue.
                var new_member_of = new HashSet<int>(ext.QueueMembership.Select(x => x.Queue.ID));
                foreach (var qid in _member_of.Except(new_member_of))
                    this._log_stats.Remove(qid);

                _member_of = new_member_of;

                // With no memberships left, the agent is told after 100 ms, and the loop below
                // does nothing.
                if (_member_of.Count == 0)
                    scheduler.ScheduleTaskIn(agent.OnEmptyMembership, 100L);

                //update logged stats
                var global_new_stat = _logged_in;
                // Any pending expiry timer is cancelled and replaced; with no active override, the
                // reference is simply dropped.
                if (ext.IsOverrideActiveNow)
                {
                    if (agent._overrideTask != null)
                        scheduler.CancelScheduledTask(agent._overrideTask);

                    var diff = Math.Max(10, (long)(ext.OverrideExpiresAt - DateTime.UtcNow).TotalMilliseconds);
                    logger.LogTrace("Scheduling overrideprofile task on {Duration} ms", diff);
                    agent._overrideTask = scheduler.ScheduleTaskIn(Update, diff);
                }
                else
                    agent._overrideTask = null;

                // Same effective-profile rule as Initialize: a forced status overrides the
                // extension's own login for all queues.
                var psa = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
                if (psa == null) psa = ext.CurrentProfile;
                if (psa != null && (FwdProfile.QueueStatusCodeType)psa.ForceQueueStatus != FwdProfile.QueueStatusCodeType.qscNone)
                    global_new_stat = (FwdProfile.QueueStatusCodeType)psa.ForceQueueStatus == FwdProfile.QueueStatusCodeType.qscLogin;

                var membership = new List<string>();
                var loggedFor = new List<string>();
                foreach (var qa in ext.QueueMembership)
                {
                    var new_stat = global_new_stat;
                    if (qa.QueueStatus == QueueStatusType.qsLoggedOut) new_stat = false;
                    // A queue is notified only when its flag is new or has changed, so repeated
                    // updates with no change send nothing. If the queue has no QAgent for this
                    // extension, the notification goes through the queue's own handler after 200
                    // ms instead of calling the QAgent directly.
                    if (!_log_stats.TryGetValue(qa.Queue.ID, out var cur) || cur != new_stat)
                    {
                        _log_stats[qa.Queue.ID] = new_stat;
                        var cq = globals.Queue(qa.Queue.ID);
                        if (cq != null)
                        {
                            var qag = cq.FindAgent(_extn_number);
                            if (qag is null)
                            {
                                scheduler.ScheduleTaskIn(() => cq.OnAgentLoginStatusChanged(_agent_uid, new_stat), 200L);
                            }
                            else
                                qag.OnLoginStatusChanged(cq.UID, new_stat);

                        }
                    }

                    // Builds the LoggedFor text; for example, an agent logged for 801 but not for
                    // 802 yields the entries +801 and -802, sorted and joined inside brackets.
                    if (_log_stats[qa.Queue.ID])
                    {
                        loggedFor.Add(qa.Queue.Number);
                        membership.Add("+" + qa.Queue.Number);
                    }
                    else
                        membership.Add("-" + qa.Queue.Number);
                }

                // Forwarding is decided after the login flags, using the registration state set
                // above.
                this.CheckForwarding(ext, agent);

                LoggedFor = "[" + string.Join(" ", membership.OrderBy(x => x)) + "]";

                if (logger.IsEnabled(LogLevel.Trace))
                    logger.LogTrace("{A}: Dialable? {B}; Dial#: '{C}'; PhoneIsReg? {D}; LogIn? {E}\n  Logged for: {F}; IsServicing? {G}; Reserved for: {H}",
                                                agent, agent.Dialable, agent.DialNumber, this.IsPhoneRegistered, _logged_in,
                                                Helpers.Print(loggedFor, ", "), agent.IsServicing, agent.ReservedForDbg);
            }
        }

        /// <summary>
        /// Checks the current forwarding number that round robin would use if poll was forwarded according to the configuration.
        /// Sets QAgent.ForwardNumber properly.
        /// </summary>
        /// <param name="ext"></param>
        /// <param name="qa"></param>
        private void CheckForwarding(Extension ext, Agent qa)
        {
            // When the extension is enabled and registered, the agent is always dialable: an
            // available profile dials the extension, and otherwise an outside forward is used if
            // one applies. When it is disabled or unregistered, the agent is dialable only through
            // an outside forward.
            if (ext.Enabled && this.IsPhoneRegistered)
            {
                qa.Dialable = true;
                if (this.IsExtnAvailable(ext))
                {
                    _forward_is_on = false;
                    return;
                }

                // This covers a registered extension on a profile other than Available or Custom 1
                // whose current rule points to an outside number, so the agent is dialled at that
                // number.
                if (TryForwardToExternalNumber(ext, out var dial_num))
                {
                    _forward_is_on = true;
                    qa.ForwardNumber = dial_num;
                    return;
                }

                _forward_is_on = false;
            }
            else
            {
                if (TryForwardToExternalNumber(ext, out var dial_num))
                {
                    _forward_is_on = true;
                    qa.Dialable = true;
                    qa.ForwardNumber = dial_num;
                    return;
                }

                _forward_is_on = false;
                qa.Dialable = false;
            }
        }

        /// <summary>
        /// Used for logging only; any exception is logged and swallowed, so a failure here never
        /// stops the configuration update.
        /// </summary>
        private void PrintExtnCfg(Extension ext, Agent qa)
        {
            try
            {
                var membership = "";
                foreach (var q in ext.GetQueues())
                {
                    // '*' marks a queue with no entry in _log_stats and '+' or '-' shows the
                    // stored flag; at this point _log_stats still holds the values from before the
                    // current update.
                    var logSign = '*';
                    if (_log_stats.TryGetValue(q.ID, out bool ls))
                        logSign = ls ? '+' : '-';
                    membership = membership + logSign + q.Number + ' ';
                }

                string dialabilityinfo = "";
                if (_forward_is_on)
                    dialabilityinfo = dialabilityinfo + "  Forward is active: dial number " + qa.DialNumber;
                else if (qa.Dialable)
                    dialabilityinfo = dialabilityinfo + "  Dialable: dial number " + qa.DialNumber;
                else
                    dialabilityinfo += "  Is not dialable";

                LogMessages.AgExtnInfo(logger,
                            ext.Number,
                            ext.Enabled,
                            ext.IsRegistered,
                            ext.QueueStatus == QueueStatusType.qsLoggedIn,
                            ext.UserStatus,
                            membership,
                            dialabilityinfo,
                            ext.IsOverrideActiveNow ? (ext.CurrentProfileOverride?.Name + "(override)") : ext.CurrentProfile?.Name
                            );
            }
            catch (Exception ex)
            {
                LogMessages.Exception(logger, nameof(PrintExtnCfg), ex);
            }
        }
        #region EventHandlers

        /// <summary>
        /// Registration changes run the full update so that dialability and forwarding follow the
        /// registration state.
        /// </summary>
        void OnRegistrationStateChanged(bool is_registered)
        {
            LogMessages.AgentPhoneStatus(logger, _extn_number, is_registered ? "registered" : "unregistered");
            this.OnDNCfgChanged(Record_Action.Update, _iddn);
        }
        #endregion

        [Obsolete("Review usage of Extension rules. see comented part of the code")]
        bool TryForwardToExternalNumber(Extension ext, out string dial_num)
        {
            // Defaults to the extension number, so callers get a usable value even when false is
            // returned.
            dial_num = ext.Number;
            try
            {
                // Forwarding to outside numbers stays off unless the global parameter
                // ALLOWFWDTOEXTFROMGRP is non-zero; a missing parameter defaults to 0.
                if (cfgMgr.GetGlobalParamInt("ALLOWFWDTOEXTFROMGRP", 0) == 0)
                {
                    logger.LogTrace("TryFwd: ALLOWFWDTOEXTFROMGRP=0");
                    return false;
                }

                var profile = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
                if (profile == null) profile = ext.CurrentProfile;
                // Profiles named Available or Custom 1 count as available, so no forward is looked
                // up; IsExtnAvailable uses the same names.
                if (profile.Name == "Available" || profile.Name == "Custom 1")
                {
                    logger.LogTrace("TryFwd: profile name = {Name}", profile.Name);
                    return false;
                }

                // Asks the profile for the destination that applies now for any call type under
                // the extension's hours; only an outside-number destination counts. An exception
                // is logged as a warning and treated as no forward.
                var dest = profile.GetCurrentDestination(DateTime.Now, RuleCallTypeType.ctAny, ext.Hours, RuleConditionType.rtAlways);
                if (dest != null && dest.To == DestinationType.dtExternalNumber)
                {
                    dial_num = dest.External;
                    return true;
                }
                logger.LogTrace("TryFwd: none of forwarding rules matched");
            }
            catch (Exception ex)
            {
                logger.LogWarning("TryForwardToExternalNumber {ErrorMessage}", ex.Message);
                return false;
            }

            return false;
        }

        bool IsExtnAvailable(Extension ext)
        {
            var profile = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
            if (profile == null) profile = ext.CurrentProfile;
            if (profile?.Name == "Available" || profile?.Name == "Custom 1")
                return true;

            return false;
        }

        internal bool IsMemberOf(int qid) => _member_of.Contains(qid);

        /// <summary>
        /// Queue IDs that no longer resolve in globals are left out.
        /// </summary>
        internal IEnumerable<CallsQ> MemberOf
        {
            get
            {
                return _member_of.Select(q => this.globals.Queue(q)).OfType<CallsQ>(); // filter out NULLs if any
            }
        }

        /// <summary>
        /// The extension must be logged in overall, qId -1 matches any queue, and an unknown queue
        /// counts as not logged for. For example, when logged in with _log_stats holding {5:
        /// false}, the result is false for 5 and for 7 but true for -1.
        /// </summary>
        internal bool IsLoggedFor(int qId)
        {
            if (!_logged_in) return false;
            if (qId == -1) return true;

            if (!_log_stats.TryGetValue(qId, out var result)) return false;
            return result;
        }

        /// <summary>
        /// Set from ext.IsRegistered by Initialize and by every full configuration update.
        /// </summary>
        internal bool IsPhoneRegistered { get; private set; } = false;

        internal bool IsForwardingOn => _forward_is_on;

        /// <summary> Member Of: list of names of queues where this agent is logged for(+) or not for(-) </summary>
        internal string LoggedFor { get; set; }
    }
}
