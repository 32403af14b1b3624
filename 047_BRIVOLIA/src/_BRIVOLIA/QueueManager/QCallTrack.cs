/*
 * Records a queued call's lifecycle as timestamped events and later folds them into one Record.
 * QCallTrack's tracking methods each log a step and, under a lock on the event queue, append a
 * QTrackEvent that carries a few string fields; a few methods only update caller or destination
 * fields. Finished enqueues Terminated once and calls ProcessStats, which, like ToXml, goes
 * through CreateRecord. CreateRecord snapshots the events, merges any record saved before a
 * callback, replays the events into durations, counters and a result string, and adds to the owner
 * queue's counters. Record then becomes a parameterised insert through GetCommand, or a small XML
 * form used to resume after a callback.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections;
using System.Globalization;
using System.Data.Common;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
    /// <summary>
    /// Every append to the event list locks _queue, while the caller and destination fields are
    /// written without a lock.
    /// </summary>
    class QCallTrack
    {
        ILogger<QCallTrack> log;
        IDbWriter dbWriter;

        /// <summary>
        /// Ordered event log for this call, and also the lock object for the finished flag.
        /// CreateRecord reads a copy, so events added later don't change a record already built.
        /// </summary>
        readonly Queue<QTrackEvent> _queue = new Queue<QTrackEvent>();
        string QCID;
        string caller_num;
        string caller_name;
        uint pbx_call_id;
        string pbx_history_id;
        string na_dest;
        /// <summary>
        /// Set by the first Finished call so that any later call returns at once.
        /// </summary>
        bool finished;
        /// <summary>
        /// Written by TransferToNoAnswerDestination and copied into to_type whenever a NoAnswer
        /// event is replayed; it keeps the enum default if never set.
        /// </summary>
        DestinationType na_dest_type;

        public QCallTrack(ILogger<QCallTrack> logger, IDbWriter dbWriter)
        {
            log = logger;
            this.dbWriter = dbWriter;
        }


        //
        // Track events
        //
        internal void Created(string qcid, string number, string disp_name)
        {
            // Other methods log with QCID, which stays null until this runs, and it also becomes
            // the record's q_call.
            QCID = qcid;
            caller_num = number;
            caller_name = disp_name;
            LogMessages.QTrackMsg2(log, QCID, "Created", caller_num, caller_name);

            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.Created));
        }
        /// <summary>
        /// Updates the caller fields without adding an event; the record uses the values present
        /// when it is built, unless a stored pre-callback record supplies from and from_disp.
        /// </summary>
        internal void CallerInfo(string number, string disp_name)
        {
            LogMessages.QTrackMsg2(log, QCID, "CallerInfo", number, disp_name);
            caller_num = number;
            caller_name = disp_name;
        }

        /// <summary>
        /// history_id becomes the record's call_history_id.
        /// </summary>
        internal void AssocPbxCallId(uint cid, string history_id)
        {
            LogMessages.QTrackMsg1(log, QCID, "PBXCallId", cid.ToString ());
            pbx_call_id = cid;
            pbx_history_id = history_id; 
        }

        /// <summary>
        /// code and reason only go to the log; the InCallDropped event itself carries no data.
        /// </summary>
        internal void InCallDropped(int code, string reason)
        {
            LogMessages.QTrackMsg2(log, QCID, "InCallEnd", code.ToString(), reason);
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.InCallDropped));
        }

        internal void StartWaiting()
        {
            LogMessages.QTrackMsg(log, QCID, "Waiting");
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.BeginWaiting));
        }

        /// <summary>
        /// Only the first BeginPolling ends waiting in CreateRecord, but each one adds a poll
        /// round.
        /// </summary>
        internal void StartPolling()
        {
            LogMessages.QTrackMsg(log, QCID, "Polling");
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.BeginPolling));
        }

        internal void Repolling()
        {
            LogMessages.QTrackMsg(log, QCID, "Repoll");
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.Repolling));
        }

        /// <summary>
        /// CreateRecord counts each DialingAgent event into count_dialed.
        /// </summary>
        internal void DialingAgent(string call_guid, Agent ag)
        {
            LogMessages.QTrackMsg3(log, QCID, "DialAgent", call_guid, ag.Number, ag.DialNumber);
            var evt = new QTrackEvent(QTrackEvent.QTEventType.DialingAgent);
            evt["ag_call_guid"] = call_guid;
            evt["agent_id"] = ag.Number;
            evt["dial_num"] = ag.DialNumber;
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Emits the same BeginService event as StartAgentServicing but with is_agent set to
        /// "false", so the record marks the answering party as not an agent; the number fills both
        /// to and to_dial.
        /// </summary>
        internal void AnsweredBy(string call_guid, string number)
        {
            var evt = new QTrackEvent(QTrackEvent.QTEventType.BeginService);
            evt["ag_call_guid"] = call_guid;
            evt["agent_id"] = number;
            evt["agent_num"] = number;
            evt["is_agent"] = "false";
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Logs only; nothing is added to the event list.
        /// </summary>
        internal void AgentsSelectedForPoll(string agents)
        {
            LogMessages.QTrackMsg1(
                log,
                QCID, "Selected",
                agents);
        }

        /// <summary>
        /// reason is kept as text and parsed again by CreateRecord: 487 counts as a timed-out dial,
        /// and any other value, unparsable text included, counts as a rejection.
        /// </summary>
        internal void AgentRejected(string poll_cid, int reason, string expl)
        {
            LogMessages.QTrackMsg3(log, QCID, "OutCallEnd", poll_cid, reason.ToString(), expl);
            var evt = new QTrackEvent(QTrackEvent.QTEventType.AgentRejected);
            evt["ag_call_guid"] = poll_cid;
            evt["reason"] = reason.ToString();
            evt["reason_desc"] = expl;
            lock (_queue)
                _queue.Enqueue(evt);
        }
        /// <summary>
        /// CreateRecord has no case for AgentAnswered, so this step shows only in the log and the
        /// event list.
        /// </summary>
        internal void AgentAnswered(string poll_cid)
        {
            LogMessages.QTrackMsg1(log, QCID, "AAnswer", poll_cid);

            var evt = new QTrackEvent(QTrackEvent.QTEventType.AgentAnswered);
            evt["ag_call_guid"] = poll_cid;
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// This event, not AgentAnswered, ends polling and starts service timing in CreateRecord;
        /// it also clears any failure recorded earlier.
        /// </summary>
        internal void AgentConnected(string poll_cid)
        {
            LogMessages.QTrackMsg1(log, QCID, "AConn", poll_cid);
            var evt = new QTrackEvent(QTrackEvent.QTEventType.AgentConnected);
            evt["ag_call_guid"] = poll_cid;
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Leaves is_agent unset; the indexer then returns an empty string, which CreateRecord
        /// treats as an agent.
        /// </summary>
        internal void StartAgentServicing(Agent qa)
        {
            LogMessages.QTrackMsg1(log, QCID, "AServe", qa.Number);
            var evt = new QTrackEvent(QTrackEvent.QTEventType.BeginService);
            evt["agent_id"] = qa.Number;
            evt["agent_num"] = qa.DialNumber;
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// The reason code is parsed back into reason_fail_code, becoming 0 if it isn't numeric.
        /// </summary>
        internal void TransferFailed(int reason)
        {
            LogMessages.QTrackMsg1(log, QCID, "TransFail", reason.ToString());
            var evt = new QTrackEvent(QTrackEvent.QTEventType.TransferFailed);
            evt["reason"] = reason.ToString();
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Becomes S with a service time, or D when a callback was being located but its service
        /// never began.
        /// </summary>
        internal void ServicingFinished()
        {
            LogMessages.QTrackMsg(log, QCID, "ServEnd");
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.EndService));
        }

        /// <summary>
        /// to_dn is logged only; the record just gets an E.
        /// </summary>
        internal void Escalated(string to_dn)
        {
            LogMessages.QTrackMsg1(log, QCID, "Escalated", to_dn);
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.Escalated));
        }

        internal void NoAnswer(bool no_agents, bool timeout)
        {
            LogMessages.QTrackMsg2(log, QCID, "NoAnswer",
                no_agents ? "noAgents" : "noAnswer", timeout ? "timeout" : "-");
            var evt = new QTrackEvent(QTrackEvent.QTEventType.NoAnswer);
            // Both flags true gives Unknown, only no_agents gives NoAgents, only timeout gives
            // MaxWaitTime, and neither gives UserRequested; Record.GetCommand turns these names
            // into codes 1 to 4.
            evt["reason"] = no_agents ? (timeout ? "Unknown" : "NoAgents") : (timeout ? "MaxWaitTime" : "UserRequested");
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Stores the destination without an event; CreateRecord reads the type on every NoAnswer
        /// event, no matter when this was called.
        /// </summary>
        internal void TransferToNoAnswerDestination(string dial, DestinationType dest_type)
        {
            LogMessages.QTrackMsg2(log, QCID, "TransNoAnsw", dial, dest_type.ToString());
            na_dest = dial;
            na_dest_type = dest_type;
        }

        /// <summary>
        /// Appends C in CreateRecord, after which caller drops are no longer treated as failures.
        /// </summary>
        internal void CallBackRequested(string cb_number)
        {
            LogMessages.QTrackMsg1(log, QCID, "CBReq", cb_number);
            var evt = new QTrackEvent(QTrackEvent.QTEventType.CallbackRequest);
            evt["cb_num"] = cb_number;
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Adds LocateCaller, which in CreateRecord starts the locating timer and sets to and
        /// to_dial from the QAgent.
        /// </summary>
        internal void CallingBack(string number, QAgent qa)
        {
            LogMessages.QTrackMsg1(log, QCID, "CBDial", number);
            var evt = new QTrackEvent(QTrackEvent.QTEventType.LocateCaller);

            evt["cb_num"] = number;
            evt["agent_id"] = qa.ANumber;
            evt["agent_num"] = qa.DialingNumber;
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Records an F with the numeric reason as reason_fail_code.
        /// </summary>
        internal void CallBackFailed(int reason)
        {
            LogMessages.QTrackMsg1(log, QCID, "CBFail", reason.ToString());
            var evt = new QTrackEvent(QTrackEvent.QTEventType.CallbackFailed);
            evt["reason"] = reason.ToString();
            lock (_queue)
                _queue.Enqueue(evt);
        }

        /// <summary>
        /// Marks B in the result and ends the locating and polling timers in CreateRecord.
        /// </summary>
        internal void CallBackSucceded()
        {
            LogMessages.QTrackMsg(log, QCID, "CBOk");
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.CallbackServiceStarted));
        }

        /// <summary>
        /// The check and the set share one lock, so only the first caller continues; Terminated,
        /// which gives time_end, is enqueued before ProcessStats snapshots the list.
        /// </summary>
        internal void Finished(QCall qc)
        {
            lock (_queue)
            {
                if (finished) return;
                finished = true;
            }

            LogMessages.QTrackMsg(log, QCID, "QCallEnd");
            lock (_queue)
                _queue.Enqueue(new QTrackEvent(QTrackEvent.QTEventType.Terminated));

            ProcessStats(qc);
        }

        /// <summary>
        /// Builds a full record just to serialize it, so, like ProcessStats, it adds to the queue
        /// counters and logs the record; it returns null when there are no events.
        /// </summary>
        internal string ToXml(QCall qCall)
        {
            var record = CreateRecord(qCall);
            return record?.ToXml().ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Hands the record to dbWriter; nothing is passed on when there were no events.
        /// </summary>
        internal void ProcessStats(QCall qCall)
        {
            var record = CreateRecord(qCall);
            if (record != null)
                dbWriter.QueueCallInfo(record);
        }

        /// <summary>
        /// Replays a snapshot of the events, in order, into a new Record; it returns null for an
        /// empty list.
        /// </summary>
        private Record CreateRecord(QCall qCall)
        {
            QTrackEvent[] pending;
            // Copying under the lock lets the event methods keep appending while the replay runs.
            lock (_queue)
                pending = _queue.ToArray();

            if (pending == null || pending.Length == 0)
                return null;

            Record info = new Record();
            Record prev_rec = null;

            //
            // Check if this is a callback slot with previous call exists 
            // 
            string prev_info = qCall.InfoBeforeCallback;
            // When the call carries no saved value, looks up stored statistics keyed by the call's
            // TicketId; an ID of 0 means none exists.
            if (prev_info == null)
            {
                using (var prev = PhoneSystem.Root.CreateStatistics("S_QCALLBACK", qCall.TicketId))
                    if (prev.ID != 0)
                        prev_info = prev["pv_callinfo"];
            }
            // A pre-callback record carries its result letters and callback number forward, so new
            // letters follow the earlier ones, e.g. "WPC" grows to "WPCLBS".
            if (!string.IsNullOrEmpty(prev_info))
            {
                prev_rec = new Record(prev_info);
                info.result = prev_rec.result;

                info.cb_num = prev_rec.cb_num;
            }

            //
            // Init
            //
            info.time_start = prev_rec?.time_start ?? pending[0].TStamp;
            // time_start above comes from the earlier record or from the first event;
            // call_history_id, q_num and q_call always come from this leg.
            info.call_history_id = pbx_history_id;
            info.q_num = qCall.OwnerQueue.Number;
            info.q_call = QCID;
            // Caller identity prefers the stored record's values over this leg's caller fields.
            info.from = prev_rec?.from ?? caller_num;
            info.from_disp = prev_rec?.from_disp ?? caller_name;

            //
            // Time evaluation
            //
            DateTime t_tm_started_waiting = info.time_start;
            // Start markers default to time_start, so a duration whose start event never happened
            // is measured from the start of the call.
            DateTime t_tm_agent_answered = info.time_start;
            DateTime t_cb_loc_started_dialing = info.time_start;

            // Example: Created at 0 s, BeginWaiting at 1 s, BeginPolling at 20 s, AgentConnected
            // at 65 s, BeginService at 70 s and EndService at 245 s give result "WPS", ts_waiting
            // 20 s, ts_polling 45 s and ts_servicing 180 s, counted from AgentConnected.
            foreach (var evt in pending)
            {
                switch (evt.Type)
                {
                    case QTrackEvent.QTEventType.BeginWaiting:
                        info.result += "W";
                        break;

                    case QTrackEvent.QTEventType.BeginPolling:
                        // Only the first BeginPolling ends waiting and starts the polling clock;
                        // later ones, like Repolling, only add a round.
                        if (info.count_polls == 0)
                        {
                            t_tm_started_waiting = evt.TStamp;
                            info.ts_waiting = t_tm_started_waiting - info.time_start;
                            info.result += "P";
                        }
                        info.count_polls++;
                        break;

                    case QTrackEvent.QTEventType.Repolling:
                        info.count_polls++;
                        break;

                    case QTrackEvent.QTEventType.DialingAgent:
                        info.count_dialed++;
                        break;

                    case QTrackEvent.QTEventType.AgentRejected:
                        {
                            // Anything that doesn't parse to 487, an empty reason included, counts
                            // as a rejection.
                            int err = 0; var r = evt["reason"];
                            // special case: timed out
                            if (Int32.TryParse(r, out err) && err == 487)
                                info.count_dials_timed++;
                            else
                                info.count_rejected++;
                        }
                        break;

                    case QTrackEvent.QTEventType.InCallDropped:
                        if (info.result.Contains('C')) break; // ignore dropped calls after CB request made
                        // A drop while polling sets ts_polling, and a drop before any waiting was
                        // measured sets ts_waiting; otherwise, e.g. after AgentConnected has
                        // already set ts_polling, the drop is not a failure. Example: polling from
                        // 20 s and a drop at 50 s give ts_polling 30 s and failure code 1.
                        if (!info.ts_polling.HasValue && info.result.Contains('P') && info.ts_waiting.HasValue)
                        {
                            // Was polling and dropped out while polling ?
                            info.ts_polling = evt.TStamp - t_tm_started_waiting;
                        }
                        else if (!info.ts_waiting.HasValue)
                        {
                            info.ts_waiting = evt.TStamp - info.time_start;
                        }
                        else
                            break;
                        info.reason_fail = "Caller dropped the call";
                        info.reason_fail_code = 1;
                        break;

                    // A later connect overwrites any drop failure recorded before it and resets
                    // ts_polling to end here.
                    case QTrackEvent.QTEventType.AgentConnected:
                        t_tm_agent_answered = evt.TStamp;
                        info.ts_polling = t_tm_agent_answered - t_tm_started_waiting;
                        info.reason_fail_code = 0;
                        info.reason_fail = null;
                        break;

                    case QTrackEvent.QTEventType.BeginService:
                        info.to = evt["agent_id"];
                        info.to_dial = evt["agent_num"];
                        // is_agent is true unless the event says "false" explicitly, which only
                        // AnsweredBy sets.
                        info.is_agent = evt["is_agent"] != "false";
                        break;

                    case QTrackEvent.QTEventType.EndService:
                        // L without B means locating a callback had started but its service never
                        // began, so the end counts as a disconnect, not as service time.
                        if (info.result.Contains('L') && !info.result.Contains('B'))
                        {
                            info.reason_fail = "Agent has disconnected while locating call back";
                            info.reason_fail_code = 2;
                            info.result += "D";
                        }
                        else
                        {
                            // Measured from the last AgentConnected or CallbackServiceStarted, or
                            // from time_start if neither happened.
                            info.ts_servicing = evt.TStamp - t_tm_agent_answered;
                            info.result += "S";
                        }
                        break;

                    case QTrackEvent.QTEventType.Escalated:
                        info.result += "E";
                        break;

                    case QTrackEvent.QTEventType.NoAnswer:
                        // If waiting was already measured, the no-answer ends polling; otherwise
                        // it ends waiting.
                        if (info.ts_waiting.HasValue)
                            info.ts_polling = evt.TStamp - t_tm_started_waiting;
                        else
                            info.ts_waiting = evt.TStamp - info.time_start;
                        info.to_type = (int)na_dest_type;
                        info.result += "N";
                        info.reason_noanswer = evt["reason"];
                        break;

                    case QTrackEvent.QTEventType.TransferFailed:
                        info.result += "F";
                        info.reason_fail = "Failed to join agent and caller";
                        // TryParse writes 0 into reason_fail_code when the text doesn't parse.
                        Int32.TryParse(evt["reason"], out info.reason_fail_code);
                        break;

                    case QTrackEvent.QTEventType.Terminated:
                        // Without a Terminated event, as when ToXml runs before Finished, time_end
                        // stays DateTime.MinValue.
                        info.time_end = evt.TStamp;
                        break;

                    case QTrackEvent.QTEventType.CallbackRequest:
                        info.cb_num = evt["cb_num"];
                        info.result += 'C';
                        // Polling time is cut at the request only if polling had begun.
                        if (info.count_polls > 0)
                            info.ts_polling = evt.TStamp - t_tm_started_waiting;
                        break;

                    case QTrackEvent.QTEventType.LocateCaller:
                        t_cb_loc_started_dialing = evt.TStamp;
                        info.to = evt["agent_id"];
                        info.to_dial = evt["agent_num"];
                        info.result += 'L';
                        break;

                    case QTrackEvent.QTEventType.CallbackServiceStarted:
                        t_tm_agent_answered = evt.TStamp;
                        // Locating runs from the last LocateCaller and polling from the first
                        // BeginPolling; both end here, and a later EndService measures service
                        // from this moment.
                        info.ts_locating = t_tm_agent_answered - t_cb_loc_started_dialing;
                        info.ts_polling = t_tm_agent_answered - t_tm_started_waiting;
                        info.result += 'B';
                        break;

                    case QTrackEvent.QTEventType.CallbackFailed:
                        info.result += "F";
                        info.reason_fail = "Call back failed";
                        Int32.TryParse(
                            evt["reason"],
                            out info.reason_fail_code);
                        break;
                }
            }

            //
            // Update queue stats
            //
            var t_stat = 0.0;
            // The queue counters get waiting plus polling in whole seconds, truncated: 20.9 s plus
            // 45.5 s gives 66. Only this leg's durations count, because the earlier record's
            // durations are never copied into info.
            if (info.ts_waiting.HasValue)
                t_stat += info.ts_waiting.Value.TotalSeconds;
            if (info.ts_polling.HasValue)
                t_stat += info.ts_polling.Value.TotalSeconds;
            qCall.OwnerQueue.Stats.AddCounter(QCounters.TotalWaitingTime, (long)t_stat);
            qCall.OwnerQueue.Stats.SetMaxValue(QCounters.LongestWaitingTime, (long)t_stat);
            // Total service time grows only when an EndService produced S.
            if (info.ts_servicing.HasValue)
                qCall.OwnerQueue.Stats.AddCounter(QCounters.TotalServicingTime, (long)info.ts_servicing.Value.TotalSeconds);

            // 
            // Read prev & add
            // 
            if (prev_rec != null)
            {
                // Counts are merged after the queue stats are updated, so the stored row holds
                // totals over both legs while its durations cover this leg only.
                info.count_dialed += prev_rec.count_dialed;
                info.count_dials_timed += prev_rec.count_dials_timed;
                info.count_polls += prev_rec.count_polls;
                info.count_rejected += prev_rec.count_rejected;
            }

            //
            // Log/Dump
            //
            LogMessages.QTrackRecord(log, QCID, info);
            return info;
        }
    }

    //
    // Helper class for tracking progress
    //
    [DebuggerDisplay("{tstamp_}=>{Type}")]
    class QTrackEvent
    {
        /// <summary>
        /// Kinds without a case in CreateRecord are ignored during replay, except that the first
        /// event of any kind supplies time_start.
        /// </summary>
        public enum QTEventType
        {
            Created,
            InCallDropped,
            BeginWaiting,
            BeginPolling,
            Repolling,
            DialingAgent,
            PollingAgent,
            AgentRejected,
            AgentAnswered,
            AgentConnected,
            TransferFailed,
            BeginService,
            EndService,
            Escalated,
            NoAnswer,
            CallbackRequest,
            LocateCaller,
            CallbackFailed,
            CallbackServiceStarted,
            Terminated,
        }

        readonly DateTime tstamp_;
        readonly QTEventType type_;
        readonly Dictionary<string, string> data_ = new Dictionary<string, string>();

        /// <summary>
        /// The timestamp is local wall-clock time taken at construction; GetCommand later converts
        /// it to UTC.
        /// </summary>
        internal QTrackEvent (QTEventType t) { tstamp_ = DateTime.Now; type_ = t; }

        /// <summary>
        /// Missing keys read as an empty string, never null, and setting a key again overwrites it.
        /// </summary>
        internal string this[string name] {
            get
            {
                string retv;
                if (data_.TryGetValue(name, out retv))
                    return retv;
                return "";
            }
            set { data_[name] = value; }
        }

        internal QTEventType Type => type_;
        internal DateTime TStamp => tstamp_;
    }

    //
    // A record showing queue call stats for a particular pbx calls
    //
    public class Record : ICommandProvider
    {
        /// <summary>
        /// Local start and end of the call; time_end stays MinValue unless a Terminated event was
        /// replayed.
        /// </summary>
        internal DateTime
            time_start, time_end;
        /// <summary>
        /// Null means the phase never happened; GetCommand writes null as a zero interval.
        /// </summary>
        internal TimeSpan? ts_waiting, ts_polling, ts_servicing, ts_locating;
        internal int count_polls, count_dialed, count_rejected, count_dials_timed;
        internal string reason_noanswer;
        internal string reason_fail;
        /// <summary>
        /// 0 means no failure; CreateRecord sets 1 for a caller drop and 2 for an agent disconnect
        /// while locating, and other values come from parsed reasons.
        /// </summary>
        internal int reason_fail_code;
        internal string call_history_id;
        internal string q_num, q_call, from, from_disp, to, to_dial;
        internal bool is_agent;
        /// <summary>
        /// Integer value of the DestinationType chosen for the no-answer transfer.
        /// </summary>
        internal int to_type;
        internal string cb_num;

        /// <summary>
        /// Template command built once, on first use; GetCommand clones it for each record so
        /// parameter values are never shared between records. Each parameter name matches a :name
        /// placeholder in the SQL.
        /// </summary>
        static readonly Lazy<NpgsqlCommand> _commandLazy = new(() =>
        {
            var command = new NpgsqlCommand("insert into callcent_queuecalls (q_num,time_start,time_end,ts_waiting,ts_polling,ts_servicing,ts_locating,count_polls,count_dialed,count_rejected,count_dials_timed,reason_noanswercode,reason_failcode,reason_noanswerdesc,reason_faildesc,call_history_id,q_cal,from_userpart,from_displayname,to_dialednum,to_dn,to_dntype,cb_num,call_result,is_agent) VALUES(:q_num,:time_start,:time_end,:ts_waiting,:ts_polling,:ts_servicing,:ts_locating,:count_polls,:count_dialed,:count_rejected,:count_dials_timed,:reason_noanswercode,:reason_failcode,:reason_noanswerdesc,:reason_faildesc,:call_history_id,:q_cal,:from_userpart,:from_displayname,:to_dialednum,:to_dn,:to_dntype,:cb_num,:call_result,:is_agent);");
            var p = command.Parameters;
            p.Add(new NpgsqlParameter("q_num", NpgsqlTypes.NpgsqlDbType.Varchar)); // 1
            p.Add(new NpgsqlParameter("time_start", NpgsqlTypes.NpgsqlDbType.TimestampTz)); // 2
            p.Add(new NpgsqlParameter("time_end", NpgsqlTypes.NpgsqlDbType.TimestampTz)); // 3
            p.Add(new NpgsqlParameter("ts_waiting", NpgsqlTypes.NpgsqlDbType.Interval)); // 4
            p.Add(new NpgsqlParameter("ts_polling", NpgsqlTypes.NpgsqlDbType.Interval)); // 5
            p.Add(new NpgsqlParameter("ts_servicing", NpgsqlTypes.NpgsqlDbType.Interval)); // 6
            p.Add(new NpgsqlParameter("ts_locating", NpgsqlTypes.NpgsqlDbType.Interval)); // 7
            p.Add(new NpgsqlParameter("count_polls", NpgsqlTypes.NpgsqlDbType.Integer)); // 8
            p.Add(new NpgsqlParameter("count_dialed", NpgsqlTypes.NpgsqlDbType.Integer)); // 9
            p.Add(new NpgsqlParameter("count_rejected", NpgsqlTypes.NpgsqlDbType.Integer)); // 10
            p.Add(new NpgsqlParameter("count_dials_timed", NpgsqlTypes.NpgsqlDbType.Integer)); // 11
            p.Add(new NpgsqlParameter("reason_noanswercode", NpgsqlTypes.NpgsqlDbType.Integer)); // 12
            p.Add(new NpgsqlParameter("reason_failcode", NpgsqlTypes.NpgsqlDbType.Integer)); // 13
            p.Add(new NpgsqlParameter("reason_noanswerdesc", NpgsqlTypes.NpgsqlDbType.Varchar)); // 14
            p.Add(new NpgsqlParameter("reason_faildesc", NpgsqlTypes.NpgsqlDbType.Varchar)); // 15
            p.Add(new NpgsqlParameter("call_history_id", NpgsqlTypes.NpgsqlDbType.Varchar)); // 16    
            p.Add(new NpgsqlParameter("q_cal", NpgsqlTypes.NpgsqlDbType.Varchar)); // 17
            p.Add(new NpgsqlParameter("from_userpart", NpgsqlTypes.NpgsqlDbType.Varchar)); // 18
            p.Add(new NpgsqlParameter("from_displayname", NpgsqlTypes.NpgsqlDbType.Varchar)); // 19
            p.Add(new NpgsqlParameter("to_dialednum", NpgsqlTypes.NpgsqlDbType.Varchar)); // 20
            p.Add(new NpgsqlParameter("to_dn", NpgsqlTypes.NpgsqlDbType.Varchar)); // 21
            p.Add(new NpgsqlParameter("to_dntype", NpgsqlTypes.NpgsqlDbType.Integer)); // 22
            p.Add(new NpgsqlParameter("cb_num", NpgsqlTypes.NpgsqlDbType.Varchar)); // 23
            p.Add(new NpgsqlParameter("call_result", NpgsqlTypes.NpgsqlDbType.Text)); // 24
            p.Add(new NpgsqlParameter("is_agent", NpgsqlTypes.NpgsqlDbType.Boolean)); // 25
            return command;
        });

        /// <summary>
        /// Multi-line summary; the header line shows queue number, caller and history id.
        /// </summary>
        public override string ToString()
        {
            string retv = string.Format(
                "Q.{0}: [{2}] (hist_id: {3})\n",
                q_num, q_call, from, call_history_id);

            retv += string.Format("  Time: {0} - {1} ({2})\n",
                time_start, time_end, time_end - time_start);
            if (ts_waiting.HasValue)
                retv += string.Format("  Waiting: {0}\n", ts_waiting.Value);
            if (ts_polling.HasValue)
                retv += string.Format("  Polling: time: {0} ({4} rounds), agents dialled: {1}, rejected: {2}, timed out: {3}\n",
                    ts_polling.Value, count_dialed, count_rejected, count_dials_timed, count_polls);
            if (ts_locating.HasValue)
                retv += string.Format("  CallBack: time: {0}, number: {1}\n",
                    ts_locating.Value, cb_num);
            if (ts_servicing.HasValue)
                retv += string.Format("  Service: Agent {0}, time {1}\n",
                    to, ts_servicing.Value);
            if (reason_fail != null)
                retv += "  Failed: " + reason_fail + "\n";
            if (reason_noanswer != null)
                retv += "  NoAnswer: " + reason_noanswer + " => " + to + "\n";
            retv += " Result: " + result + "\n";
            return retv;
        }

        /// <summary>
        /// Letters appended in event order: W waiting, P polling, C callback request, L locating, B
        /// callback service, S served, D disconnect while locating, E escalated, N no answer, F
        /// failure.
        /// </summary>
        internal string result = "";

        public Record()
        {

        }

        /// <summary>
        /// Cuts strings longer than len; s must not be null, hence the ?? "" at each call.
        /// </summary>
        private static string LimitString(string s, int len) => (s.Length > len) ? s.Substring(0, len) : s;
        public NpgsqlCommand GetCommand()
        {
            // Works on a clone so the shared template keeps no values from this record.
            var command = _commandLazy.Value.Clone();
            var p = command.Parameters;

            p["q_num"].Value = q_num;
            var utc = time_start.ToUniversalTime();
            // Converts to UTC, drops sub-second ticks (20.750 s becomes 20 s) and marks the Kind
            // as Utc for the timestamptz parameter.
            p["time_start"].Value = DateTime.SpecifyKind(new DateTime(utc.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            utc = time_end.ToUniversalTime();
            p["time_end"].Value = DateTime.SpecifyKind(new DateTime(utc.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            // Phases that never happened are written as zero intervals, not as nulls.
            p["ts_waiting"].Value = ts_waiting ?? TimeSpan.Zero;
            p["ts_polling"].Value = ts_polling ?? TimeSpan.Zero;
            p["ts_servicing"].Value = ts_servicing ?? TimeSpan.Zero;
            p["ts_locating"].Value = ts_locating ?? TimeSpan.Zero;
            p["count_polls"].Value = count_polls;
            p["count_dialed"].Value = count_dialed;
            p["count_rejected"].Value = count_rejected;
            p["count_dials_timed"].Value = count_dials_timed;

            var na = 0;
            // Maps the names set by QCallTrack.NoAnswer to codes 1 to 4; null or any other text
            // gives 0.
            switch (reason_noanswer)
            {
                case "Unknown": na = 1; break;
                case "NoAgents": na = 2; break;
                case "MaxWaitTime": na = 3; break;
                case "UserRequested": na = 4; break;
            };
            p["reason_noanswercode"].Value = na;
            p["reason_failcode"].Value = reason_fail_code;
            // Text columns get empty strings in place of nulls and at most 255 characters.
            p["reason_noanswerdesc"].Value = LimitString(reason_noanswer ?? "", 255);
            p["reason_faildesc"].Value = LimitString(reason_fail ?? "", 255);
            p["call_history_id"].Value = LimitString(call_history_id ?? "", 255);
            p["q_cal"].Value = LimitString(q_call ?? "", 255);
            p["from_userpart"].Value = LimitString(from ?? "", 255);
            p["from_displayname"].Value = LimitString(from_disp ?? "", 255);
            p["to_dialednum"].Value = LimitString(to_dial ?? "", 255);
            p["to_dn"].Value = LimitString(to ?? "", 255);
            p["to_dntype"].Value = to_type;
            p["cb_num"].Value = LimitString(cb_num ?? "", 255);
            p["call_result"].Value = LimitString(result ?? "", 255);
            p["is_agent"].Value = is_agent;

            return command;
        }

        //
        // Serializer
        //

        public Record(string stored)
        {
            // Reads XML in the shape ToXml writes back into the fields a callback leg needs,
            // leaving the others at their defaults; a missing element throws
            // NullReferenceException and a bad number throws FormatException.
            var x = XElement.Parse(stored);
            // Interpreted as UTC to one-second precision, matching how ToXml writes it.
            time_start = DateTime.ParseExact(
                x.Element("time_start").Value,
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, 
                DateTimeStyles.AssumeUniversal);
            // Durations are in milliseconds; a phase stored as 0 comes back as a zero TimeSpan,
            // not as null.
            string t = x.Element("ts_waiting").Value;
            if (t != null) 
                ts_waiting = TimeSpan.FromMilliseconds(Int32.Parse(t));
            t = x.Element("ts_polling").Value;
            if (t != null) 
                ts_polling = TimeSpan.FromMilliseconds(Int32.Parse(t));

            count_polls = Int32.Parse(x.Element("count_polls").Value);
            count_dialed = Int32.Parse(x.Element("count_dialed").Value);
            count_rejected = Int32.Parse(x.Element("count_rejected").Value);
            count_dials_timed = Int32.Parse(x.Element("count_dials_timed").Value);
            from = x.Element("from").Value;
            from_disp = x.Element("from_disp").Value;
            cb_num = x.Element("cb_num").Value;
            result = x.Element("result").Value;
        }

        /// <summary>
        /// Writes only the fields Record(string) reads back: time_start as UTC whole seconds, and
        /// durations as integer milliseconds, with absent ones as 0.
        /// </summary>
        internal XElement ToXml()
        {
            var x = new XElement("qcall");
            x.Add(new XElement("time_start", time_start.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
            x.Add(new XElement("ts_waiting", ts_waiting.HasValue ? (int)ts_waiting.Value.TotalMilliseconds : 0));
            x.Add(new XElement("ts_polling", ts_polling.HasValue ? (int)ts_polling.Value.TotalMilliseconds : 0));
            x.Add(new XElement("count_polls", count_polls));
            x.Add(new XElement("count_dialed", count_dialed));
            x.Add(new XElement("count_rejected", count_rejected));
            x.Add(new XElement("count_dials_timed", count_dials_timed));
            x.Add(new XElement("from", from));
            x.Add(new XElement("from_disp", from_disp));
            x.Add(new XElement("cb_num", cb_num));
            x.Add(new XElement("result", result));
            
            return x;
        }
    }
}
