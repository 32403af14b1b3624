/*
 * Tracks one caller in a queue from arrival to hand-off, then returns the call to its owning queue
 * once it is finished. The constructor subscribes to the incoming call's events and registers the
 * instance by call GUID, and Initialize must follow it to create the prompts player, the expiry
 * timer and the keypad menu. Every state change goes through the locked _state setter into
 * ChangeState, which adjusts queue and agent counters as a state is left and entered. Poll
 * processor callbacks move the call toward ConnectingToAgent and ConnectedToAgent. The incoming
 * call's termination decides whether it ends Abandoned, Serviced, connected or waiting for a
 * callback. Finished hands the call back to the queue only after OnIncallTerminated has cleared
 * the incoming call reference.
 */
using _BRIVOLIA.QueueManager.Misc;
using _BRIVOLIA.QueueManager.QmInterfaces;

using ExtensionUtils;

using Microsoft.Extensions.Logging;

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace _BRIVOLIA.QueueManager
{
    // Represents a call that awaits for an agent to be processed
    public class QCall
    {
        /// <summary>
        /// Connection status of the caller's leg. Initialize sets Init, and the first established
        /// event or a failed transfer sets Established. The terminated event sets Terminated.
        /// OnMenuChange and OnMenuTimeout act only while the leg is Established.
        /// </summary>
        private enum ConnectionState
        {
            Init,
            Established,
            Transfering,
            Terminated,
        }

        private readonly ILogger<QCall> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IPhoneSystem phoneSystem;
        private readonly IPollProcessor pollProcessor;
        private readonly IQCfgMgr cfgMgr;
        private readonly IScheduler scheduler;

        /// <summary>
        /// CallsQ that was serving the call
        /// </summary>
        internal readonly CallsQ OwnerQueue;

        private readonly AllQueueCalls _all_qcalls;

        /// <summary>
        /// Backing field for the call state. Writes go through the _state setter so that counters
        /// are updated, and State reads this field without taking the lock.
        /// </summary>
        private QCallState _state_;
        private readonly object _syncState = new();
        /// <summary>
        /// Every read and write takes _syncState, and the setter calls ChangeState, which ignores a
        /// value equal to the current one. Callers also hold _syncState around compound
        /// check-then-set steps; C# locks are reentrant, so setting _state inside such a block does
        /// not deadlock.
        /// </summary>
        internal QCallState _state
        {
            get { lock (_syncState) return _state_; }
            private set { lock (_syncState) ChangeState(value); }
        }
        /// <summary>
        /// Stores the time point when this instance of <see cref="QCall"/> was created
        /// </summary>
        public DateTime StartedAt { get; private set; }
        /// <summary>
        /// This instance of <see cref="QCall"/> will be forcibly terminated at this time. 
        /// If <see cref="ExpiresAt"/> is <see cref="DateTime.MaxValue"/> that means that <see cref="QCall"/> has no expiration time.
        /// </summary>
        public DateTime ExpiresAt { get; private set; }
        /// <summary>
        /// Duration in seconds since the call was created
        /// </summary>
        public uint DurationSec
        {
            // Elapsed time is truncated to whole seconds, so 12.9 s since StartedAt reads as 12.
            get { return (uint)(DateTime.UtcNow - StartedAt).TotalSeconds; }
        }
        /// <summary>
        /// Stores incoming call reference guid
        /// </summary>
        public string InCallGUID { get; private set; }

        /// <summary>
        /// This gets assigned in <seealso cref="QCall"/>'s constructor.
        /// It is used by <seealso cref="QueueTrack"/>.
        /// </summary>
        public string TicketId { get; }

        /// <summary>
        /// This gets assigned in <seealso cref="Initialize"/> when 'NewCallArrived' is processed.
        /// It is used by <seealso cref="QueueTrack"/>.
        /// </summary>
        public uint InCallPBXCallId { get; private set; }

        /// <summary>
        /// CallHistory record id
        /// </summary>
        public string InCallHistoryId { get; private set; }
        /// <summary>
        /// Returns call originator user number as string
        /// </summary>
        public string CallerNum
        {
            get
            {
                // While the incoming call exists, its live peer info is used. After
                // OnIncallTerminated nulls _incall, the copy saved there is returned instead, and
                // that copy is empty until termination.
                if (_incall?.Info.PeerUser != null)
                    return _incall.Info.PeerUser;

                lock (_syncState) return _storedCallerNum;
            }
        }
        /// <summary>
        /// Returns call originator display name as string
        /// </summary>
        public string CallerName 
        {
            get
            {
                // Same fallback as CallerNum: live display name first, then the value stored at
                // termination.
                if (_incall?.Info.PeerDispName != null)
                    return _incall.Info.PeerDispName;

                lock (_syncState) return _storedCallerName;
            }
        }
        /// <summary>
        /// True, when call is in <see cref="QCallState.WaitingInQueue"/> state
        /// </summary>
        public bool IsWaiting { get { return _state == QCallState.WaitingInQueue; } }

        /// <summary>
        /// True, if call recording was opted out for the call
        /// </summary>
        public bool Rec_OptOut { get; private set; }
        /// <summary>
        /// True, if call recording was opted in for the call
        /// </summary>
        public bool Rec_OptIn { get; private set; }

        /// <summary>
        /// True if main menu is displaying to the client.
        /// </summary>
        public bool IsInMainMenu { get { return _dtmf_menu?.SubMenu == Submenu.Main; } }

        /// <summary>
        /// True if incoming call is ready to be transfered to an agent
        /// If Call is not ready yet, it will not be returned by <seealso cref="GetReadyForPolling"/>
        /// </summary>
        public bool IsReadyForPolling { get; set; }

        /// <summary>
        /// Current state of the call
        /// </summary>
        public QCallState State { get { return _state_; } }

        /// <summary>
        /// Set to true if call was callback request
        /// </summary>
        internal bool _callback_requested;

        /// <summary>
        /// Set to true if call was callback call
        /// </summary>
        internal bool _callback_performed;

        internal string? InfoBeforeCallback { get; set; }

        // Consumers should update these fields
        internal StrategyQCState PollIndex = new StrategyQCState();

        private PollingOmCall? _pcall;
        private readonly QCallTrack _track;
        private IncomingCall? _incall;
        /// <summary>
        /// Starts as code 0 and is overwritten when the caller's leg ends. OnIncallTerminated reads
        /// its code to decide between Serviced and Abandoned for a call that was ConnectingToAgent.
        /// </summary>
        private Failure _incall_term_code = new Failure(0, "unknown?");
        private Failure? _transfer_failure;
        private ConnectionState _conn_state;
        /// <summary>
        /// Set by OnCallRemoved and by the abandon path. When it is true, a code-202 termination
        /// during ConnectingToAgent counts as Abandoned rather than Serviced.
        /// </summary>
        private bool _cm_incall_terminated;
        /// <summary>
        /// Poll request created once the call is established. Every cancel, expiry or success path
        /// sets it to null afterwards, so each poll is ended at most once.
        /// </summary>
        private PollRequest? _poll;
        private DTMFMenu? _dtmf_menu;
        private PromptsPlayer? _pplayer;
        /// <summary>
        /// Timer handles are kept so that CancelAllTimers can revoke them. Each timer callback
        /// nulls its own handle first so that the cancel pass skips the task that is already
        /// running.
        /// </summary>
        private ScheduledTask? _expiry;
        private ScheduledTask? _cb_propose;
        private ScheduledTask? _too_long_wait;
        /// <summary>
        /// Initialised from the caller's number on establishment and replaced by the confirmed
        /// entry in UserConfirmedCallbackRequest. It is the number used for callback dialling and
        /// for the event-log parameters.
        /// </summary>
        private string _callback_number = "";
        /// <summary>
        /// Working copy that the callback menu edits. It is pre-filled from _callback_number when
        /// the menu opens and copied back only when the caller confirms.
        /// </summary>
        private string _cb_num_entered = "";
        private readonly string _prompts_folder;
        /// <summary>
        /// Starts true and is cleared only by StopPlaying. While it is true and the queue stops
        /// background audio for prompts, music is restarted after each prompt.
        /// </summary>
        private bool musicPlaying = true;
        private QAgent? _selected_agent;
        private string _storedCallerNum = "";
        private string _storedCallerName = "";
        /// <summary>
        /// Set when the call enters ConnectedToAgent and used to compute talk time when it becomes
        /// Serviced.
        /// </summary>
        private DateTime? _service_start_time = null;
        /// <summary>
        /// Polling call that connected. Its AnsweredBy and PCallUID are used when someone other
        /// than the selected agent answered.
        /// </summary>
        private PollingCall? _pc;

        /// <summary>
        /// The incoming call's six event handlers are attached here and detached in
        /// _incall_OnTerminated. InCallPBXCallId stays 0 until OnNewQCall supplies the PBX call id.
        /// </summary>
        internal QCall(
            AllQueueCalls queueCalls,
            ILoggerFactory loggerFactory,
            IPhoneSystem phoneSystem,
            IPollProcessor pollProcessor,
            IDbWriter dbWriter,
            IQCfgMgr cfgMgr,
            IScheduler scheduler,
            CallsQ owner,
            IncomingCall? incall
        )
        {
            _all_qcalls = queueCalls;
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<QCall>();
            this.phoneSystem = phoneSystem;
            this.pollProcessor = pollProcessor;
            _track = new(loggerFactory.CreateLogger<QCallTrack>(), dbWriter);
            this.cfgMgr = cfgMgr;
            this.scheduler = scheduler;
            OwnerQueue = owner;
            _incall = incall;
            // Callback calls skip the keypad menu and become ready for polling as soon as they are
            // established.
            _callback_performed = _incall.IsCallBack;

            _incall.OnEstablished += _incall_OnEstablished;
            _incall.OnTerminated += _incall_OnTerminated;
            _incall.OnTransferFailed += _incall_OnTransferFailed;
            _incall.OnAudioPlayed += _incall_OnAudioPlayed;
            _incall.OnDTMF += _incall_OnDTMF;
            _incall.OnPickedUp += _incall_OnPickedUp;

            TicketId = _incall.TicketId;
            InCallGUID = _incall.CallGUID;
            InCallPBXCallId = 0;
            StartedAt = DateTime.UtcNow;
            // The deadline is the queue's maximum duration after creation; for example, 10 minutes
            // after StartedAt. Initialize schedules the matching Expired task.
            ExpiresAt = StartedAt + OwnerQueue.MaxCallDuration;

            _prompts_folder = owner.PromptSetID;
            // Registering under the call GUID lets other components find this instance.
            // OnCallRemoved and OnIncallTerminated remove it again.
            _all_qcalls.Add(InCallGUID, this);

            _track.Created(InCallGUID, CallerNum, CallerName);
            LogMessages.NewQCallIn(logger, OwnerQueue.Number, CallerNum, InCallGUID);
        }

        /// <summary>
        /// Runs when a DN takes the call with call pickup. The poll is cancelled with code 487 so
        /// that no more agents are dialled. Both branches set FinishedOK, which OnIncallTerminated
        /// later turns into ConnectedToAgent once the caller's leg is handed over.
        /// </summary>
        private void _incall_OnPickedUp(IncomingCall ic, ActiveConnection ac)
        {
            logger.LogTrace("Call {Data} is picked up by {Number}", ic, ac.DN?.Number);

            // This call was taken out of the queue using 'Call Pickup' feature.
            // Cancel polling calls and don't dial more agents
            _poll?.CancelPoll(487, "Another DN picked up call");
            _poll = null;
            // The connection's "requested-target-id" value is recorded as the id of the answering
            // leg in tracking and log output.
            var bridgedTo = ac["requested-target-id"];

            // Only a DN that is an agent of the owning queue produces a selected agent; any other
            // DN is tracked as an outside answerer.
            var agent = OwnerQueue.FindAgent(ac.DN.Number);
            if (agent != null)
            {
                // This is an Agent
                if (!agent.ReservedFor_dbg.TryGetValue(OwnerQueue.UID, out var set) || !set.Contains(InCallPBXCallId))
                    agent.ReserveForPoll(this);

                _selected_agent = agent;
                _selected_agent.Servicing(this);
                _state = QCallState.FinishedOK;

                _track.AgentConnected(bridgedTo);
                LogMessages.AgentAnswered(logger, _selected_agent.Name, bridgedTo, InCallGUID);
            }
            else
            {
                // Call is picked up by another someone outside the queue
                _selected_agent = null;
                _state = QCallState.FinishedOK;

                _track.AnsweredBy(bridgedTo, ac.DN.Number);
                _track.AgentConnected(bridgedTo);

                logger.LogTrace("DN {Number} has answered on call {Id}", ac.DN.Number, InCallGUID);
            }
        }

        // This is called right after constructor
        // It used to be a part of a ctor as well
        internal void Initialize(bool taken_out)
        {
            // Must run once right after the constructor. The prompts player and the expiry timer
            // are created for every call, and the expiry fires Expired after MaxCallDuration in
            // milliseconds.
            _pplayer = new PromptsPlayer(logger, scheduler, this);
            _conn_state = ConnectionState.Init;

            _expiry = scheduler.ScheduleTaskIn(Expired, (long)OwnerQueue.MaxCallDuration.TotalMilliseconds);

            // Don't show DTMF Menu to Callback callers
            if (_callback_performed)
                return;

            _dtmf_menu = new DTMFMenu(loggerFactory.CreateLogger<DTMFMenu>(), cfgMgr, scheduler, this);
            // With a full intro prompt, keypad handling is postponed and StartTasks waits for
            // OnIntroPromptPlayed; otherwise the timers start now.
            _dtmf_menu.PostponeDtmf = OwnerQueue.PlayFullIntroPrompt;
            if (!_dtmf_menu.PostponeDtmf)
                StartTasks();
        }

        /// <summary>
        /// Starts the wait-time timers and the prompt schedule. A queue that plays a full intro
        /// calls it from OnIntroPromptPlayed, any other queue from Initialize.
        /// </summary>
        private void StartTasks()
        {
            if (!_callback_requested
                && OwnerQueue.CBEnabledTime > 0
                )
            {
                // The proposal fires 650 ms after the configured seconds; for example, a
                // CBEnabledTime of 60 schedules it at 60650 ms. It is not scheduled when a
                // callback is already requested or the time is 0 or less.
                _cb_propose = scheduler.ScheduleTaskIn(ProposeCallback, OwnerQueue.CBEnabledTime * 1000 + 650);
            }

            if (cfgMgr.IsCCE()
                && OwnerQueue.TooLongWaitTime > 0
                )
            {
                // Scheduled only when cfgMgr.IsCCE() holds and a positive threshold is set; for
                // example, 120 s gives 120000 ms.
                _too_long_wait = scheduler.ScheduleTaskIn(OnTooLongWait, OwnerQueue.TooLongWaitTime * 1000);
            }

            // Start playing prompts and music when the call is ready to be transfered
            _pplayer?.Reschedule(OwnerQueue);
        }

        internal IncomingCall? IncomingCall { get { return _incall; } }

        internal int GetPromptId()
        {
            // Returns 0 when the incoming call is already gone.
            return _incall?.GetPromptId() ?? 0;
        }

        internal int PlayPrompt(params Prompt_Info[] prompts) { return PlayPrompt(GetPromptId(), prompts); }

        /// <summary>
        /// Resolves the prompt files from the queue's prompt set folder and plays them in the
        /// foreground under the given id. It returns that id on success, and returns 0 when there
        /// is no incoming call or when anything in the try block throws, so 0 means nothing was
        /// started.
        /// </summary>
        internal int PlayPrompt(int id, params Prompt_Info[] prompts)
        {
            if (_incall != null)
            {
                List<string> prompt_list = PromptBuilder.GetPrompts(logger, _prompts_folder, prompts);
                try
                {
                    if (logger.IsEnabled(LogLevel.Trace))
                    {
                        logger.LogTrace("Playing: [{A}] to {B}",
                            prompt_list.Select(Path.GetFileName).Print(),
                            _incall.CallGUID);
                    }
                    // Music is stopped for the prompt but musicPlaying stays true, which makes
                    // _incall_OnAudioPlayed restart the music when the prompt ends.
                    if (OwnerQueue.StopBackgroundWhenPrompt && musicPlaying)
                    {
                        _incall.StopMusic();
                    }

                    _incall.PlayForeground(id, prompt_list.ToArray());

                    return id;
                }
                catch { }
            }
            return 0;
        }

        internal void PlayMusic()
        {
            // Music is started only when the queue config names an on-hold file; otherwise the
            // call and musicPlaying are left unchanged.
            if (!string.IsNullOrEmpty(OwnerQueue.QCfg.OnHoldFile))
            {
                _incall?.PlayMusic();
                musicPlaying = true;
            }
        }

        internal void StopPlaying()
        {
            // Clearing musicPlaying stops _incall_OnAudioPlayed from resuming music after later
            // prompts until PlayMusic runs again.
            _incall?.StopAudio();
            musicPlaying = false;
        }

        internal enum NoAnswerCause { Expired, UserRequested, QueueUnattended, QueueIsFull, LicenseExpired}
        /// <summary>
        /// Ends waiting without an agent and routes the caller by the queue's no-answer behaviour.
        /// It does nothing once the state is past ConnectingToAgent, which relies on the
        /// declaration order of QCallState. Timers and the menu are released first so that no timer
        /// or keypad action runs during the hand-off.
        /// </summary>
        internal void NoAnswer(NoAnswerCause cause)
        {
            if (_state > QCallState.ConnectingToAgent)
                return;
            logger.LogTrace("QCall {Id} got NoAnswer request, reason: {Value}", InCallGUID, cause);

            if (_incall?.Info != null)
                _track.CallerInfo(_incall?.Info?.PeerUser, _incall?.Info?.PeerDispName);

            CancelAllTimers();
            ReleaseDTMFMenu();

            if (_poll != null)
            {
                // Only UserRequested, Expired and QueueUnattended have a poll action, with codes
                // 487, an expiry call and 480 respectively. The reference is dropped for every
                // cause.
                switch (cause)
                {
                    case NoAnswerCause.UserRequested:
                        _poll?.CancelPoll(487, "User requested");
                        break;
                    case NoAnswerCause.Expired:
                        _poll?.ExpirePoll();
                        break;
                    case NoAnswerCause.QueueUnattended:
                        _poll?.CancelPoll(480, "Queue is unattended");
                        break;
                }
                _poll = null;
            }

            // A callback that was already being performed does not go to the no-answer
            // destination. It is recorded as a failed callback with 480, marked Abandoned,
            // reported twice to the event log and rejected.
            if (_callback_performed)
            {
                _track.CallBackRequested(_callback_number);
                _track.CallBackFailed(480);
                _state = QCallState.Abandoned;
                ReportLostCall();
                ReportCallbackFailed();
                _incall?.Reject(480, "callback failed");
                return;
            }

            // Runs cleanup only. Finished returns early unless _incall is already null, which it
            // is here.
            if (_incall == null) // Shouldn't happen… Ignore, but cleanup
            {
                logger.LogTrace("NoAnswer event triggered for QCall {Value}, but incoming call is terminated already", InCallGUID);
                Finished();
                return;
            }

            // Picks the queue counter and tracking flags for each cause. QueueIsFull increments no
            // counter. LicenseExpired is counted as a user-requested end and rejected with 403
            // before the destination handling below.
            switch (cause)
            {
                case NoAnswerCause.Expired:
                    OwnerQueue.Stats.IncCounter(QCounters.TotalCallsReachedMaxTime);
                    _track.NoAnswer(false, true);
                    break;
                case NoAnswerCause.UserRequested:
                    OwnerQueue.Stats.IncCounter(QCounters.TotalUserRequestedEnd);
                    _track.NoAnswer(false, false);
                    break;
                case NoAnswerCause.QueueUnattended:
                    OwnerQueue.Stats.IncCounter(QCounters.TotalNoAgentsEnded);
                    _track.NoAnswer(true, false);
                    break;
                case NoAnswerCause.LicenseExpired:
                    OwnerQueue.Stats.IncCounter(QCounters.TotalUserRequestedEnd);
                    _track.NoAnswer(false, false);
                    _incall?.Reject(403, "License expired");
                    break;
                case NoAnswerCause.QueueIsFull:
                    _track.NoAnswer(false, false);
                    break;
            }

            // The queue returns the behaviour and reports the dial string and destination type
            // through out parameters. The transfer is tracked before any action is taken.
            var na_behav = OwnerQueue.GetNoAnswerDestination(out var na_dial, out var dest_type);
            _track.TransferToNoAnswerDestination(na_dial, dest_type);
            switch (na_behav)
            {
                case CallsQ.NoAnswerBehaviour.SilentTransfer:
                case CallsQ.NoAnswerBehaviour.PlayPromptAndTransfer:
                    // Both transfer behaviours go through TransferToNoanswer, which does nothing
                    // once the incoming call is gone.
                    TransferToNoanswer(na_dial);
                    break;
                case CallsQ.NoAnswerBehaviour.Callback:
                    // Caller may request callback if located destination fails to answer
                    //
                    if (cause == NoAnswerCause.QueueIsFull)
                        _incall?.Reject(603, "Queue is full");

                    // UserRequestedCallback does nothing unless the callback wait threshold has
                    // passed and both the menu and the incoming call still exist.
                    UserRequestedCallback();
                    break;
                case CallsQ.NoAnswerBehaviour.EndCall:
                    if (cause == NoAnswerCause.QueueUnattended)
                    {
                        // In an unattended queue the QUEUE_UNATT prompt plays first and the caller
                        // is rejected with 200 afterwards. The state is left for the termination
                        // handler to resolve.
                        _pplayer?.PlayPromptAndDo(() => {
                            _incall?.Reject(200, "Unattended queue");
                            }, new Prompt_Info("QUEUE_UNATT")
                        );
                    }
                    else
                    {
                        // Abandoned is set before the 486 rejection, so OnIncallTerminated sees
                        // Abandoned and runs the abandon cleanup.
                        _state = QCallState.Abandoned;
                        _incall?.Reject(486, "No answer end call");
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends event 105 with queue number, queue name and caller number, only when
        /// cfgMgr.IsCCE() holds.
        /// </summary>
        internal void ReportLostCall()
        {
            if (cfgMgr.IsCCE())
            {
                var prms = new string[] { OwnerQueue.Number, OwnerQueue.QCfg.Name, CallerNum };
                ReportLogEvent(OwnerQueue.QCfg, SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Error, "Queue Manager", 105, prms, true);
            }
        }

        /// <summary>
        /// Sends event 103 with the callback number, queue number, queue name and caller number,
        /// under the same cfgMgr.IsCCE() condition.
        /// </summary>
        internal void ReportCallbackFailed()
        {
            if (cfgMgr.IsCCE())
            {
                var prms = new string[] { _callback_number, OwnerQueue.Number, OwnerQueue.QCfg.Name, CallerNum };
                ReportLogEvent(OwnerQueue.QCfg, SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Error, "Queue Manager", 103, prms, true);
            }
        }

        /// <summary>
        /// Expiry timer callback. _expiry is cleared before NoAnswer so that CancelAllTimers does
        /// not try to cancel the task that is currently running.
        /// </summary>
        void Expired()
        {
            LogMessages.WaitTimeExpired (logger, OwnerQueue.Number, InCallGUID);
            _expiry = null;
            NoAnswer(NoAnswerCause.Expired);
        }

        /// <summary>
        /// Can be called repeatedly. Each handle is cancelled and nulled at most once.
        /// </summary>
        void CancelAllTimers()
        {
            if (_expiry != null)
            {
                scheduler.CancelScheduledTask(_expiry);
                _expiry = null;
            }
            if (_cb_propose != null)
            {
                scheduler.CancelScheduledTask(_cb_propose);
                _cb_propose = null;
            }
            if (_too_long_wait != null)
            {
                scheduler.CancelScheduledTask(_too_long_wait);
                _too_long_wait = null;
            }
        }

        void ReleaseDTMFMenu()
        {
            _dtmf_menu?.Terminate();
            _dtmf_menu = null;
        }

        /// <summary>
        /// Runs cleanup and then hands the call back to the queue. While _incall is still set it
        /// logs and returns, so OnQCallFinished runs only after OnIncallTerminated nulls the
        /// reference. reportCall false skips the finished record, which the callback path uses.
        /// </summary>
        void Finished(bool reportCall = true)
        {
            CancelAllTimers();

            // Release resources
            ReleaseDTMFMenu();

            // Check incoming call ref
            if (_incall != null)
            {
                logger.LogTrace("Finished, but incoming is not deleted. CallID: {Value}", _incall);
                return;
            }

            if (reportCall)
                _track.Finished(this);

            OwnerQueue.OnQCallFinished(this);
        }

        private void TransferToNoanswer(string na_dial)
        {
            if (_incall != null)
            {
                // TransferringToNoAnswer is set before the transfer. A later failure then ends in
                // a 480 rejection in OnTransferFailed, and OnEstablished ignores the call.
                _state = QCallState.TransferringToNoAnswer;
                _incall?.Transfer(na_dial);
            }
        }
        /// <summary>
        /// Timer callback that offers a callback. It pre-fills the entered number with the caller's
        /// number and switches the menu to CBReq, and OnMenuChange then reads the number back.
        /// Calls without a menu, such as callbacks, are left alone.
        /// </summary>
        void ProposeCallback()
        {
            if (_dtmf_menu != null)
            {
                _cb_num_entered = _callback_number;
                StopPlaying();
                _dtmf_menu?.SwitchSubmenu(Submenu.CBReq);
                _cb_propose = null;
            }
        }

        void OnTooLongWait()
        {
            // The public_sla_breached flag is attached to the call whenever the timer fires. The
            // event-log report below is sent only when cfgMgr.IsCCE() holds.
            _incall?.SetAttachedData("public_sla_breached", "1");
            _too_long_wait = null;
            if (cfgMgr.IsCCE())
            {
                // Wait time is truncated to whole seconds before formatting; for example, 95.7 s
                // becomes 00:01:35.
                var relt = DateTime.UtcNow - StartedAt; relt = TimeSpan.FromSeconds((long)relt.TotalSeconds);
                var prms = new string[]
                {
                    CallerNum, OwnerQueue.Number, OwnerQueue.QCfg.Name,
                    OwnerQueue.Stats.GetCounter(QCounters.CurCallsIn).ToString(),
                    OwnerQueue.Stats.GetCounter(QCounters.CurCallsServicing).ToString(),
                    (OwnerQueue.Stats.GetCounter(QCounters.CurCallsWaiting) + OwnerQueue.Stats.GetCounter(QCounters.CurCallsPolling)).ToString(),
                    relt.ToString(),
                    InCallPBXCallId.ToString(),
                };
                ReportLogEvent(OwnerQueue.QCfg, SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Error, "Queue Manager", 104, prms, true);
            }
        }

        /// <summary>
        /// Only the first call records the PBX call id and history id, because InCallHistoryId is
        /// null only until then. Recording opt-out and the agent recording in OnPCallConnected rely
        /// on InCallPBXCallId being set here.
        /// </summary>
        internal void OnNewQCall()
        {
            if (InCallHistoryId == null)
            {
                _track.AssocPbxCallId((uint)_incall.CallID, _incall.Connection.HistoryIDOfTheCall);
                InCallPBXCallId = (uint)_incall.CallID;
                InCallHistoryId = _incall.Connection.HistoryIDOfTheCall;
            }
        }

        /// <summary>
        /// Handles removal of the caller's PBX call. It is ignored entirely while a callback is
        /// requested. A call still waiting, already Abandoned or already Serviced returns after
        /// being unregistered, leaving completion to other paths. A call ConnectedToAgent becomes
        /// Serviced, which records talk time.
        /// </summary>
        internal void OnCallRemoved()
        {
            // Stop processing this call only if it has been serviced, abandoned, or caller returns back callack'ed calls
            if (_callback_requested)
                return;

            _cm_incall_terminated = true;
            _all_qcalls.Remove(InCallGUID);
            lock(_syncState)
            {
                if (_state == QCallState.WaitingInPoll || _state == QCallState.WaitingInQueue ||
                    _state == QCallState.Abandoned || _state == QCallState.Serviced)
                    return;

                if (_state == QCallState.ConnectedToAgent)
                {
                    _track.ServicingFinished();
                    _state = QCallState.Serviced;
                    _selected_agent?.Serviced(this);
                }
                else
                {
                    // A performed callback that drops before connecting is recorded and reported
                    // as a failed callback and marked Abandoned.
                    if (_callback_performed)
                    {
                        _track.CallBackRequested(_callback_number);
                        _track.CallBackFailed(480);
                        _state = QCallState.Abandoned;
                        ReportLostCall();
                        ReportCallbackFailed();
                        CancelAllTimers();
                    }
                }
            }
            LogMessages.CDRCallTerminated(logger, InCallGUID);
            _poll?.CancelPoll(200, "Caller has dropped call");
            _poll = null;
            Finished();
        }

        /// <summary>
        /// Runs with _syncState held by the _state setter. The first switch accounts for leaving
        /// the old state and the second for entering the new one; for example, WaitingInQueue to
        /// Abandoned decrements CurCallsWaiting, adds to TotalCallsDroppedInWait and, for a call
        /// with a history id, to TotalCallsAbandoned.
        /// </summary>
        void ChangeState(QCallState new_val)
        {
            if (_state_ == new_val)
                return;

            logger.LogTrace("QCall {Id} state changed: {State} -> {Value}", InCallGUID, _state_, new_val);
            switch (_state_)
            {
                case QCallState.WaitingInQueue:
                    OwnerQueue.Stats.DecCounter(QCounters.CurCallsWaiting);
                    // Leaving WaitingInQueue also applies the Init rule, so a drop from either
                    // state counts as dropped in wait.
                    goto case QCallState.Init;
                case QCallState.Init:
                    if (new_val == QCallState.Abandoned)
                    {
                        OwnerQueue.Stats.IncCounter(QCounters.TotalCallsDroppedInWait);
                    }
                    break;
                case QCallState.WaitingInPoll:
                    OwnerQueue.PollFinshed(this);
                    if (new_val == QCallState.Abandoned)
                    {
                        OwnerQueue.Stats.IncCounter(QCounters.TotalCallsDroppedInPoll);
                    }
                    break;
                case QCallState.ConnectedToAgent:
                    OwnerQueue.ServiceFinished(this);
                    // Whether the service counts as a normal call or as a callback depends on
                    // _callback_requested at the moment the call leaves ConnectedToAgent.
                    if (!_callback_requested)
                        OwnerQueue.Stats.IncCounter(QCounters.TotalCallsServiced);
                    else OwnerQueue.Stats.IncCounter(QCounters.TotalCallbacksServiced);
                    break;
            }

            switch (new_val)
            {
                case QCallState.WaitingInPoll:
                    OwnerQueue.PollStarted(this);
                    break;
                case QCallState.ConnectedToAgent:
                    _service_start_time = DateTime.UtcNow;
                    OwnerQueue.ServiceStarted(this);
                    break;
                case QCallState.Serviced:
                    if (_selected_agent != null)
                    {
                        if (_service_start_time.HasValue)
                        {
                            // Talk time is rounded to the nearest second; for example, 42.6 s adds
                            // 43 to the agent's total.
                            var talktime = (DateTime.UtcNow - _service_start_time.Value).TotalSeconds;
                            _selected_agent.Stats.AddCounter(ACounters.TotalTalkTime, (long)(talktime + 0.5));
                            logger.LogTrace("Talk time: {Elapsed} sec.", talktime);
                        }
                        _selected_agent.Stats.SetCounter(ACounters.LastServicedUtc, DateTime.UtcNow.Ticks);
                    }
                    break;
                case QCallState.Abandoned:
                    if (InCallHistoryId != null) // only if it was a real call, not a polling attempt
                        OwnerQueue.Stats.IncCounter(QCounters.TotalCallsAbandoned);
                    break;
            }

            // The field is updated last, so queue and agent methods called above still see the old
            // state.
            _state_ = new_val;
        }

        /// <summary>
        /// The handler guards against repeats, so only the first establishment runs. A full queue
        /// or an unattended queue goes straight to NoAnswer without a poll request. Otherwise the
        /// call is queued for polling, and an incoming recording-option flag of true triggers the
        /// opt-out at once.
        /// </summary>
        void _incall_OnEstablished(IncomingCall inc)
        {
            // This event may get invoked multiple times if 'int redirect' happens
            if (_conn_state != ConnectionState.Established)
            {
                _conn_state = ConnectionState.Established;

                if (OwnerQueue.QueueIsFull())
                {
                    NoAnswer(NoAnswerCause.QueueIsFull);
                    return;
                }

                if (OwnerQueue.IsUnattended)
                {
                    NoAnswer(NoAnswerCause.QueueUnattended);
                    return;
                }

                _poll = pollProcessor.AddRequest(this, OwnerQueue.IsPriorityQueue);

                if (_incall.IsRecOpt.HasValue)
                {
                    if (_incall.IsRecOpt.Value == true)
                        OptOutCallRecording();
                }

                _track.StartWaiting();
                logger.LogTrace("Q:({Number}): New QCall({Id}) has started. PBX CallID = {Value}", 
                    OwnerQueue.Number, InCallGUID, _incall.CallID);

                OnEstablished();
            }
        }

        void _incall_OnTerminated(IncomingCall inc, Failure f)
        {
            // The failure is copied so that OnIncallTerminated can inspect its code after the
            // event.
            _incall_term_code = new Failure(f.code, f.text);
            _track.InCallDropped(_incall_term_code.code, _incall_term_code.text);

            _conn_state = ConnectionState.Terminated;

            // All six handlers are detached so that no later event from this incoming call reaches
            // the instance.
            _incall.OnEstablished -= _incall_OnEstablished;
            _incall.OnTerminated -= _incall_OnTerminated;
            _incall.OnTransferFailed -= _incall_OnTransferFailed;
            _incall.OnAudioPlayed -= _incall_OnAudioPlayed;
            _incall.OnDTMF -= _incall_OnDTMF;
            _incall.OnPickedUp -= _incall_OnPickedUp;

            OnIncallTerminated();
        }

        /// <summary>
        /// Records the failure and returns to Established, which lets menu handling resume. The
        /// rest runs on the scheduler as OnTransferFailed.
        /// </summary>
        void _incall_OnTransferFailed(IncomingCall inc, Failure f)
        {
            _transfer_failure = new(f.code, f.text);
            _conn_state = ConnectionState.Established;

            scheduler.AddImmediateTask(OnTransferFailed);
            LogMessages.TransferFailed(logger, f.code, f.text, inc.CallGUID);
        }

        void _incall_OnDTMF(IncomingCall inc, Dtmf dtmf)
        {
            // Digits are handled on the scheduler, and the null check covers a menu released
            // before the task runs.
            scheduler.AddImmediateTask(() => _dtmf_menu?.In_Call_OnDTMF(dtmf));
        }

        void _incall_OnAudioPlayed(IncomingCall inc, int prompt_id)
        {
            _pplayer?.OnPromptPlayed(prompt_id);
            // Resumes hold music after a prompt when prompts interrupt background audio and
            // StopPlaying has not cleared musicPlaying.
            if (OwnerQueue.StopBackgroundWhenPrompt && musicPlaying)
            {
                _incall.PlayMusic();
            }
        }

        /// <summary>
        /// Stores the caller's number as the default callback number and moves the call into the
        /// queue. Callback calls are ready for polling at once; other calls are ready at once only
        /// when no full intro is played.
        /// </summary>
        private void OnEstablished()
        {
            if (_incall != null)
            {
                _callback_number = _incall.Info.PeerUser;

                // Save caller info
                _track.CallerInfo(_incall.Info.PeerUser, _incall.Info.PeerDispName);
                
                lock (_syncState)
                {
                    if (_state_ == QCallState.TransferringToNoAnswer)
                    {
                        // Sometimes Callback calls can querry an agent during this small amount of time between
                        // creation and INIT.
                        // This if prevents this.
                        //
                        return;
                    }

                    // If call is a Callback, queue is already empty and can be used immediately
                    //
                    if (_callback_performed)
                        IsReadyForPolling = true;
                    else
                    {
                        // If FullIntroPrompt is off, then poll call immediately
                        IsReadyForPolling = !OwnerQueue.PlayFullIntroPrompt;
                    }
                    _state = QCallState.WaitingInQueue;
                }
                // The queue is notified after the lock is released. The prompt player starts only
                // for non-callback calls in an attended queue.
                OwnerQueue.OnQCallStarted(this);

                if (!_callback_performed && !OwnerQueue.IsUnattended)
                {
                    _pplayer.Start();
                }
            }
        }

        /// <summary>
        /// Resolves the final state when the caller's leg ends, and is skipped for calls already
        /// Serviced. Callback statistics are built before _incall is nulled, because
        /// InitiateCallback throws without it. A call connecting to an agent becomes FinishedOK (and
        /// then ConnectedToAgent) only on code 202 and only if OnCallRemoved has not fired;
        /// otherwise it becomes Abandoned, and a performed callback keeps its state.
        /// </summary>
        void OnIncallTerminated()
        {
            Statistics? statistics = null;

            // Saving intermediate state
            lock (_syncState)
            {
                if (_state == QCallState.Serviced)
                    return;

                logger.LogTrace("OnIncallTerminated: CallId:{CallId}, LegId:{ConnectionId}. State:{State}",
                    _incall.CallID, _incall.Connection.CallConnectionID, State);

                // This handles callback requests
                //
                if (_callback_requested)
                    statistics = InitiateCallback();

                // Save caller num and display name
                _storedCallerNum = _incall?.Info.PeerUser;
                _storedCallerName = _incall?.Info.PeerDispName;

                // Don't need this anymore
                _incall = null;
                switch (_state_)
                {
                    case QCallState.Init:
                    case QCallState.TransferringToNoAnswer:
                        _state = QCallState.Abandoned;
                        break;
                    case QCallState.WaitingInQueue:
                    case QCallState.WaitingInPoll:
                        if (!_callback_requested)
                            _state = QCallState.Abandoned;
                        break;
                    case QCallState.ConnectingToAgent:
                        if (!_callback_performed)
                            _state = (_incall_term_code.code == 202)
                                ? (_cm_incall_terminated ? QCallState.Abandoned : QCallState.FinishedOK)
                                : QCallState.Abandoned;
                        break;
                }
            }

            // Statistics may be null. The using declaration disposes them, if present, when the
            // method exits.
            using var statistics_ = statistics; // Dispose statistics_ on leaving OnIncallTerminated

            // Cleanup
            ReleaseDTMFMenu();

            // Release all timers
            _pplayer?.Stop();
            _pplayer = null;

            // The abandon path records a failed callback if one was being performed, reports the
            // lost call, ends timers and the poll, unregisters the call and finishes it.
            if (_state == QCallState.Abandoned)
            {
                if (_callback_performed)
                {
                    _track.CallBackRequested(_callback_number);
                    _track.CallBackFailed(480);
                }
                LogMessages.CallTerminated(logger, InCallGUID, "Abandoned");

                ReportLostCall();
                CancelAllTimers();
                _poll?.CancelPoll(200, "Caller has dropped call");
                _poll = null;

                _cm_incall_terminated = true;
                lock(_all_qcalls) _all_qcalls.Remove(InCallGUID);
                Finished();
            }
            else if (_state == QCallState.FinishedOK)
            {
                CancelAllTimers();
                _state = QCallState.ConnectedToAgent;

                if (_selected_agent != null)
                {
                    LogMessages.CallTerminated(logger, InCallGUID, "Transfered to Agent");
                    _selected_agent.Servicing(this);

                    _track.StartAgentServicing(_selected_agent.Agent);
                    _selected_agent.Stats.IncCounter(ACounters.TotalCallsServiced);
                }
                else
                {
                    // With no selected agent, answerer details exist only when a polling call
                    // connected and set _pc.
                    if (_pc != null)
                        _track.AnsweredBy(_pc.PCallUID, _pc.AnsweredBy);

                    LogMessages.CallTerminated(logger, InCallGUID, "Answered by another DN");
                }

                _poll?.OnTransferSuccessful();
                _poll = null;
            }
            else if (_callback_requested)
            {
                LogMessages.CallTerminated(logger, InCallGUID, "Callback requested");
                // A callback request parks the call in WaitingCallback without a finished record.
                // The prepared statistics are then updated and the call is removed from the shared
                // collection.
                _state = QCallState.WaitingCallback;

                _poll?.CancelPoll(200, "Caller has requested callback");
                _poll = null;
                Finished(reportCall: false);

                statistics_!.update(); // Ok to use, because we are here only if _callback_requested == true

                lock (_all_qcalls) _all_qcalls.Remove(InCallGUID);
            }
            else
            {
                LogMessages.CallTerminated(logger, InCallGUID, "Unknown");
            }
        }

        /// <summary>
        /// Runs on the scheduler after a failed transfer. It always counts the failure. A failed
        /// no-answer transfer, or one with no poll left, is rejected with 480; otherwise the poll
        /// handles the failure.
        /// </summary>
        void OnTransferFailed()
        {
            _track.TransferFailed(_transfer_failure.code);
            OwnerQueue.Stats.IncCounter(QCounters.TotalTransfersFailed);
            if (_state == QCallState.TransferringToNoAnswer || _poll == null)
            {
                _incall?.Reject(480, "No answer");
                Finished();
            }
            else
            {
                _poll?.OnTransferFailed();
            }
        }

        /// <summary>
        /// Called when the full intro prompt ends. It makes the call available to polling, releases
        /// postponed keypad input, replays digits held meanwhile, and starts the timers that
        /// Initialize skipped.
        /// </summary>
        internal void OnIntroPromptPlayed()
        {
            logger.LogTrace("Call({Value}): OnIntroPromptPlayed()", InCallGUID);
            IsReadyForPolling = true;
            if (_dtmf_menu != null)
            {
                _dtmf_menu.PostponeDtmf = false;
                _dtmf_menu.PlayStored();
            }
            StartTasks();
        }

        /// <summary>
        /// Returns false when the call is already ConnectingToAgent or later, telling the poll
        /// processor not to proceed. Otherwise it moves to WaitingInPoll and records the dialled
        /// agents. An exception in the tracking or logging steps is logged and true is still
        /// returned.
        /// </summary>
        internal bool OnPollStarted(IEnumerable<string> added_agents)
        {
            try
            {
                lock (_syncState)
                {
                    if (_state >= QCallState.ConnectingToAgent)
                        return false;
                    _state = QCallState.WaitingInPoll;
                }
                _track.StartPolling();
                OwnerQueue.Stats.AddCounter(QCounters.TotalAgentsDialed, added_agents.Count());
                var print = added_agents.Print();
                _track.AgentsSelectedForPoll(print);

                LogMessages.PollStarted(logger, this);
                LogMessages.PollingAgents(logger, InCallGUID, print);
            }
            catch (Exception ex)
            {
                LogMessages.Exception(logger, "Queue" + OwnerQueue?.Number + ": OnPollStarted()", ex);
            }
            return true;
        }

        /// <summary>
        /// A new round over an existing poll adds the newly dialled agents to the counters and
        /// tracking without changing the state.
        /// </summary>
        internal void OnPollRoundStarted(IEnumerable<string> added_agents)
        {
            try
            {
                _track.Repolling();
                OwnerQueue.Stats.AddCounter(QCounters.TotalAgentsDialed, added_agents.Count());
                var print = added_agents.Print();
                _track.AgentsSelectedForPoll(print);

                LogMessages.PollRoundStarted(logger, this);
                LogMessages.PollingAgents(logger, InCallGUID, print);
            }
            catch (Exception ex)
            {
                LogMessages.Exception(logger, "Queue" + OwnerQueue?.Number + ": OnPollRoundStarted()", ex);
            }
        }

        /// <summary>
        /// Agents added mid-round are counted and tracked the same way.
        /// </summary>
        internal void OnPollAddedAgents(IEnumerable<string> added_agents)
        {
            try
            {
                OwnerQueue.Stats.AddCounter(QCounters.TotalAgentsDialed, added_agents.Count());
                var print = added_agents.Print();
                _track.AgentsSelectedForPoll(print);

                LogMessages.PollingAgents(logger, InCallGUID, print);
            }
            catch (Exception ex)
            {
                LogMessages.Exception(logger, "Queue" + OwnerQueue?.Number + ": OnPollAddedAgents()", ex);
            }
        }

        /// <summary>
        /// Counts a cancelled ring against both the queue and the agent and tracks the code and
        /// reason.
        /// </summary>
        internal void OnPCallCanceled(PollingCall pc, int code, string reason)
        {
            _track.AgentRejected(pc.PCallUID, code, reason);
            OwnerQueue.Stats.IncCounter(QCounters.TotalAgentsCanceled);
            pc.QAgent.Stats.IncCounter(ACounters.TotalTimesCanceled);
        }

        /// <summary>
        /// A refusal is reported to the agent as a rejection of this call as well as counted and
        /// logged.
        /// </summary>
        internal void OnPCallFailed(PollingCall pc, int code, string reason)
        {
            pc.QAgent.Rejected(this);
            OwnerQueue.Stats.IncCounter(QCounters.TotalAgentsRefused);
            pc.QAgent.Stats.IncCounter(ACounters.TotalTimesRefused);
            _track.AgentRejected(pc.PCallUID, code, reason);
            LogMessages.PollDropCall (logger, OwnerQueue.Number, pc.QAgent.Name, pc.PCallUID, code, reason);
        }

        /// <summary>
        /// Counts an expired ring against both the queue and the agent.
        /// </summary>
        internal void OnPCallExpired(PollingCall pc)
        {
            OwnerQueue.Stats.IncCounter(QCounters.TotalAgentCallsExpired);
            pc.QAgent.Stats.IncCounter(ACounters.TotalTimesCallExpired);
        }


        internal void OnPCallRinging(PollingCall pc)
        {
            _track.DialingAgent(pc.PCallUID, pc.QAgent.Agent);
            logger.LogTrace("Update Agent's {Data} PollingCallUID = '{Value}'", pc.QAgent, pc.PCallUID);
        }

        /// <summary>
        /// Stores the connected polling call and moves to ConnectingToAgent. A non-null AnsweredBy
        /// means another DN answered, so no agent is selected. Recording starts on the agent leg
        /// with the PBX call id.
        /// </summary>
        internal void OnPCallConnected(PollingCall pc)
        {
            _pc = pc;
            _pcall = pc.PCall;
            _selected_agent = (pc.AnsweredBy != null) ? null : pc.QAgent;
            _state = QCallState.ConnectingToAgent;
            _track.AgentConnected(pc.PCallUID);
            if (_selected_agent != null) // If null, this gets logged in OnPollCallTransferSucceeded
                LogMessages.AgentAnswered(logger, _selected_agent.Name, pc.PCallUID, InCallGUID);
            else
                logger.LogTrace("DN {AnsweredBy} has answered polling call {A} for QCall({B})", pc.AnsweredBy, pc.PCallUID, InCallGUID);
            pc.StartRecording(InCallPBXCallId);

            // A requested callback stays connecting until a timeout or termination, and the
            // remaining steps are skipped.
            if (_callback_requested) // Waiting for a timeout or a call termination
                return;

            if (_incall == null) // Should never happen. Just ignore.
            {
                logger.LogTrace("PCall {Value} is connected, but in-call is null already", pc.PCallUID);
                return;
            }

            if (_conn_state == ConnectionState.Established)
            {
                logger.LogTrace("Connecting {A} and {B}", InCallGUID, pc.PCallUID);
            }
        }

        /// <summary>
        /// While a callback is requested, the end of an agent leg counts as a refusal with code 499
        /// and returns false. Otherwise the result comes from OnPCallTransferSucceeded.
        /// </summary>
        internal bool OnPCallTerminated(PollingCall pc)
        {
            if (_callback_requested)
            {
                pc.QAgent.Rejected(this);
                pc.QAgent.Stats.IncCounter(ACounters.TotalTimesRefused);
                _track.AgentRejected(pc.PCallUID, 499, "Answer/Drop");
                OwnerQueue.Stats.IncCounter(QCounters.TotalAgentsRefused);
                LogMessages.PollDropCall(logger, OwnerQueue.Number, pc.QAgent.Name, pc.PCallUID, 499, "Answer/Drop");
                if (_pcall?.CallGUID == pc.PCallUID)
                    _pcall = null;
                return false;
            }
            else return OnPCallTransferSucceeded(pc);
        }

        /// <summary>
        /// Completes a callback using the polling call stored in OnPCallConnected.
        /// </summary>
        internal void OnCallbackSuccess()
        {
            logger.LogTrace("QCall {Value}: OnCallbackSuccess()", InCallGUID);
            OnPCallTransferSucceeded(_pc);
        }

        internal void OnCallbackFailed()
        {
        }

        /// <summary>
        /// Returns true when no polling call is connected or when pc is a different call, and false
        /// for the connected one. For a performed callback, the lock makes the move from
        /// ConnectingToAgent to ConnectedToAgent happen once, and only that caller updates tracking
        /// and ends the poll.
        /// </summary>
        internal bool OnPCallTransferSucceeded(PollingCall pc)
        {
            if (_pcall == null)
                return true;
            if (_pcall.CallGUID == pc.PCallUID)
            {
                if (_callback_performed)
                {
                    lock (_syncState)
                    {
                        if (_state != QCallState.ConnectingToAgent) // Race condition with OnPCallTransferSucceeded
                            return false;
                        _state = QCallState.ConnectedToAgent;
                    }
                    CancelAllTimers();
                    _track.CallBackSucceded();
                    if (_selected_agent != null)
                    {
                        _selected_agent.Servicing(this);
                        _track.StartAgentServicing(_selected_agent.Agent);
                        _selected_agent.Stats.IncCounter(ACounters.TotalCallsServiced);
                    }
                    else
                    {
                        _track.AnsweredBy(_pc.PCallUID, _pc.AnsweredBy);
                        LogMessages.CallTerminated(logger, InCallGUID, "Answered by another DN");
                    }

                    if (_poll != null)
                    {
                        _poll.OnTransferSuccessful();
                        _poll = null;
                    }
                    return false;
                }
                else
                {
                    _pcall = null;
                    return false;
                }
            }
            return true;
        }

        internal void UserRequestedNextMusic()
        {
            PlayMusic();
        }

        internal void UserRequestedAnnounce()
        {
            _pplayer?.PlayAnnouncement();
        }
        
        /// <summary>
        /// The caller's request to leave the queue is handled as a user-requested no-answer.
        /// </summary>
        internal void UserRequestedNoAnswer()
        {
            LogMessages.UserRequestedNoAnswer(logger, CallerNum, InCallGUID);
            NoAnswer(NoAnswerCause.UserRequested);
        }

        /// <summary>
        /// A negative CBEnabledTime disables the request; otherwise the call must have waited at
        /// least that many seconds. For example, with 30 configured, a request at 20 s is ignored
        /// and one at 45 s opens the callback menu with the caller's number pre-filled.
        /// </summary>
        internal void UserRequestedCallback()
        {
            if ((OwnerQueue.CBEnabledTime < 0) || (DurationSec < OwnerQueue.CBEnabledTime))
                return;
            if (_dtmf_menu != null && _incall != null)
            {
                StopPlaying();
                _cb_num_entered = _callback_number;
                _dtmf_menu?.SwitchSubmenu(Submenu.CBReq);
            }
        }

        private void ReportLogEvent(SOLLAVEX.Configuration.Queue queue, SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType entrytype, string source, int eventid, string[] prms, bool notifyEmailSender)
        {
            // The group number is read on the calling thread, and the report is sent on the thread
            // pool without awaiting it, so the caller does not block.
            var grpNumber = queue.GetPrimaryGroup()?.Number;
            Task.Run(() =>
                phoneSystem.ReportLogEvent(entrytype, source, eventid, grpNumber, prms, notifyEmailSender)
            );
        }

        /// <summary>
        /// Commits the entered number and sets _callback_requested, which changes how call removal,
        /// termination and agent-leg termination are handled. It ends the poll, plays CB_BYE and
        /// then rejects the caller with 200; the resulting termination builds the callback
        /// statistics.
        /// </summary>
        internal void UserConfirmedCallbackRequest()
        {
            _callback_number = _cb_num_entered;
            _callback_requested = true;

            ReleaseDTMFMenu();

            if (cfgMgr.IsCCE())
            {
                var prms = new string[] { _callback_number, OwnerQueue.Number, CallerNum, OwnerQueue.QCfg.Name };
                ReportLogEvent(OwnerQueue.QCfg, SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Error, "Queue Manager", 102, prms, true);
            }

            _track.CallBackRequested(_callback_number);
            OwnerQueue.Stats.IncCounter(QCounters.TotalCallbacksRequested);

            _poll?.CancelPoll(200, "Caller has requested callback");
            _poll = null;

            logger.LogTrace("QCall.UserConfirmedCallbackRequest(). _callback_number={Value}, {Data}", _callback_number, _incall);
            _pplayer?.PlayPromptAndDo(() => _incall?.Reject(200, "Callback requested"), (Prompt_Info)"CB_BYE");
        }

        /// <summary>
        /// Builds the callback statistics record for the call's ticket. The destination joins the
        /// dial prefix and the number; for example, prefix 9 and number 5551234 give 95551234.
        /// pv_recopt is "1" if either recording option was chosen. It throws when the incoming call
        /// is already gone.
        /// </summary>
        Statistics InitiateCallback()
        {
            if (_incall != null)
            {
                if (logger.IsEnabled(LogLevel.Trace)) {
                    logger.LogTrace("QCall.InitiateCallback(). Destination={Destination}. {Value}",
            OwnerQueue.CBDialPrefix + _callback_number, _incall);
                }

                var s = phoneSystem.CreateStatistics("S_QCALLBACK", _incall.TicketId);
                s["destination"] = OwnerQueue.CBDialPrefix + _callback_number;
                s["queue"] = OwnerQueue.Number;
                s["display_name"] = _incall.Info.PeerDispName;
                s["pv_callinfo"] = PrepareDataBeforeCallback();
                s["pv_recopt"] = (Rec_OptIn || Rec_OptOut) ? "1" : "0";
                return s;
            }
            else throw new InvalidOperationException();
        }

        private string PrepareDataBeforeCallback()
        {
            // The callback record carries the tracker's XML snapshot of this call.
            return _track.ToXml(this);
        }

        internal void UserCancelledCallbackReq()
        {
            // Confirms the cancellation with a prompt, returns to the main menu and resumes music.
            _pplayer?.PlayPromptAndDo(null, (Prompt_Info)"CANCELLED");
            _dtmf_menu?.SwitchSubmenu(Submenu.Main);
            PlayMusic();
        }
        /// <summary>
        /// Input is accepted only when it ends with '#'; for example, "5551234#" becomes "5551234".
        /// Other input leaves the previous entry unchanged.
        /// </summary>
        internal void UserEnteredCBNumber(string dtmf_input)
        {
            if (dtmf_input.EndsWith('#'))
            {
                _cb_num_entered = dtmf_input.TrimEnd('#');
            }
        }

        /// <summary>
        /// Applies the queue's recording option once per call: after either flag is set, later
        /// calls return. It needs cfgMgr.IsCCE(), an option other than Off, a live incoming call
        /// and a known PBX call id. Opt-out marks the flag, sends callrec-opt-out for the call id
        /// and tells the poll to prohibit recording; opt-in marks the other flag and asks the poll
        /// to record.
        /// </summary>
        internal void OptOutCallRecording()
        {
            if (Rec_OptOut || Rec_OptIn)
                return;

            if (!cfgMgr.IsCCE())
                return;

            if (OwnerQueue.RecOptions == RecOptOptions.Off)
            {
                logger.LogTrace("Opt-out/Opt-in is denied, because it is disabled in the queue config");
                return;
            }

            if (_incall != null && InCallPBXCallId != 0)
            {

                if (OwnerQueue.RecOptions == RecOptOptions.OptOut)
                {
                    Rec_OptOut = true;
                    var prms = new Dictionary<string, string>() { { "cid", InCallPBXCallId.ToString() } };
                    try
                    {
                        cfgMgr.InvokePBXCommand("callrec-opt-out", prms); // opt-out call recordings for all extension in 'cid' conference
                    }
                    catch { /* fail silently - in worst case call will be recorded */ }
                    _poll?.ProhibitCallRecording();
                }
                else // OwnerQueue.RecOptions == RecOptions.OptIn
                {
                    Rec_OptIn = true;
                    _poll?.RequestCallRecording();
                }
            }
        }

        /// <summary>
        /// Returns the submenu actually entered, and returns Main when the leg is not Established.
        /// CBReq reads back a parsable entered number and asks for confirmation. If the entry does
        /// not parse, for example an empty string, the entry is cleared and the caller is asked for
        /// a number instead.
        /// </summary>
        internal Submenu OnMenuChange(Submenu submenu)
        {
            if (_conn_state != ConnectionState.Established)
                return Submenu.Main;

            switch (submenu)
            {
                case Submenu.CBReq:
                    if (Number.TryParse(_cb_num_entered, out var n))
                        _pplayer.PlayPromptAndDo(null, (Prompt_Info)"CB_REQ", (Prompt_Info)n, (Prompt_Info)"CB_CONFIRM");
                    else
                    {
                        _cb_num_entered = "";
                        submenu = Submenu.CBNumberEnter;
                        goto case Submenu.CBNumberEnter;
                    }
                    break;
                case Submenu.CBNumberEnter:
                    _pplayer.PlayPromptAndDo(null, (Prompt_Info)"PLSENTER", (Prompt_Info)"NUMBER_ENT", (Prompt_Info)"THENPRESPND");
                    break;
            }
            return submenu;
        }

        /// <summary>
        /// On a menu timeout the caller hears NOACTPERF, music resumes and the menu returns to
        /// Main, but only while the leg is Established.
        /// </summary>
        internal void OnMenuTimeout(Submenu state)
        {
            if (_conn_state != ConnectionState.Established)
                return;

            _pplayer?.PlayPrompt(true, (Prompt_Info)"NOACTPERF");
            PlayMusic();
            _dtmf_menu?.SwitchSubmenu(Submenu.Main);
        }

        public override string ToString()
        {
            // Produces text such as QC:guid[1001->800], with the caller number before the arrow
            // and the queue number after it.
            return string.Format("QC:{0}[{1}->{2}]", InCallGUID, CallerNum, OwnerQueue.Number);
        }

        /// <summary>
        /// Appends one status line. A connected call shows the agent number, or the answering DN
        /// from the polling call when no agent was selected; any other state shows the state name.
        /// </summary>
        internal void PrintReport(StringBuilder sb)
        {
            if (_state == QCallState.ConnectedToAgent)
            {
                if (_selected_agent != null)
                    sb.AppendFormat("  - QC({0}) 'ConnectedToAgent {1}' [{2}] ({3} sec.) from '{4}' ({5})\r\n", InCallGUID, _selected_agent.ANumber, StartedAt.ToLocalTime(), DurationSec, CallerName, CallerNum);
                else // if _selected_agent == null
                    sb.AppendFormat("  - QC({0}) 'PickedUpBy {1}' [{2}] ({3} sec.) from '{4}' ({5})\r\n", InCallGUID, _pc?.AnsweredBy, StartedAt.ToLocalTime(), DurationSec, CallerName, CallerNum);
            }
            else
                sb.AppendFormat("  - QC({0}) '{1}' [{2}] ({3} sec.) from '{4}' ({5})\r\n", InCallGUID, _state, StartedAt.ToLocalTime(), DurationSec, CallerName, CallerNum);
        }
    }
}
