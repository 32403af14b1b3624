/*
 * Runs one call queue. It takes new incoming calls addressed to the queue's number, wraps each in
 * a QCall and tracks it in _calls, and keeps the member agents in _agents, with each list guarded
 * by its own lock. Settings come from a Queue object plus named parameters read through cfgMgr;
 * UpdateParams reads them at construction and again on every UpdateConfig, which also rebuilds
 * membership and can reset statistics. Initialize must run after the constructor to subscribe to
 * new calls, create the agents and pick the polling strategy. Stop unsubscribes and ends the
 * queued calls, and the counters in Stats are kept current by callbacks that receive a QCall.
 */
using System.Text;
using Microsoft.Extensions.Logging;

using _BRIVOLIA.QueueManager.PollStrategies;
using _BRIVOLIA.QueueManager.Misc;

using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
    public class CallsQ
    {
        private readonly ILogger<CallsQ> logger;
        private readonly AllQueueCalls queueCalls;
        private readonly PollingCallList callList;
        private readonly ILoggerFactory loggerFactory;
        private readonly IOmCallsManager omCallsManager;
        private readonly IPhoneSystem phoneSystem;
        private readonly IGlobals globals;
        private readonly IPollProcessor pollProcessor;
        private readonly IDbWriter dbWriter;
        private readonly IQCfgMgr cfgMgr;
        private readonly IScheduler scheduler;

        /// <summary>
        /// Taken from the hash code of the Queue passed to the constructor; UpdateConfig never
        /// changes it or Number, even though it replaces _qcfg.
        /// </summary>
        public int UID { get; private set; }
        public string? Number { get; private set; }

        private Queue? _qcfg;
        public Queue? QCfg => _qcfg;

        /// <summary>
        /// Zero until InitPollingStrategy has created a strategy.
        /// </summary>
        public int MaxAgentsInPoll => _poll_strat?.GetMaxAgentsInPoll() ?? 0;
        /// <summary>
        /// RingTimeout is read as seconds, so a value of 20 gives 00:00:20 per ringing round; _qcfg
        /// is dereferenced without a null check.
        /// </summary>
        public TimeSpan PollRoundDuration => TimeSpan.FromSeconds(_qcfg!.RingTimeout);
        public TimeSpan MaxCallDuration => TimeSpan.FromSeconds(_qcfg!.MasterTimeout);

        /// <summary>
        /// Zero means no limit, because QueueIsFull returns false when this is 0.
        /// </summary>
        public uint MaxCallsIn { get; private set;}
        
        public long WrapupTime { get; private set; }

        public long TooLongWaitTime { get; private set; }

        public bool IsPriorityQueue { get; private set; }

        public RecOptOptions RecOptions { get; private set; }

        public string? CBDialPrefix { get; private set; }

        public int CBEnabledTime { get; private set; }
        
        public EnumBasedSnapshot<QCounters> Stats { get; private set;}

        public AgentAvailabilityMode AvailabilityMode { get; private set;}

        /// <summary>
        /// Read only by PrintQueueConfig for its report line.
        /// </summary>
        private bool _registered;

        public bool StopBackgroundWhenPrompt { get; private set;}
        
        const uint _initial_req_timewait = 1000;
        IPollStrategy? _poll_strat;

        /// <summary>
        /// True when every member is logged out, unregistered or not a member; All returns true on
        /// an empty list, so a queue with no agents at all also counts as unattended.
        /// </summary>
        public bool IsUnattended
        {
            get
            {
                lock (_agents)
                {
                    return _agents.All(ag =>
                    {
                        var c = ag.AvailState;
                        return c == Agent.Availability.LoggedOut ||
                               c == Agent.Availability.Unregistered ||
                               c == Agent.Availability.NotMember;
                    });
                }
            }
        }

        public bool PlayFullIntroPrompt { get; set; }

        public string? PromptSetID { get; private set; }
        
        /// <summary>
        /// The last RESET_STATS value seen; UpdateConfig resets statistics whenever the new value
        /// differs from this, whatever the value itself is.
        /// </summary>
        private string? _reset_stats = "";

        /// <summary>
        /// Kept in the order of the configured members, since UpdateConfig refills it in that
        /// order; GetAgentsPosition reports indexes into it, and the list is also the lock for
        /// agent access.
        /// </summary>
        private readonly List<QAgent> _agents = new();
        /// <summary>
        /// Holds every QCall of this queue, and is its own lock; several calls can share one
        /// TicketId, so some counts use distinct ticket ids instead of the list length.
        /// </summary>
        private readonly List<QCall> _calls = new();
        /// <summary>
        /// The pending task from OnUnattended, or null; read and written only under lock(this).
        /// </summary>
        private ScheduledTask? _unattended;
        /// <summary>
        /// In-call GUIDs of calls in the servicing and polling phases, kept only so PrintReport can
        /// list them.
        /// </summary>
        private readonly List<string>? _dbg_in_service;
        private readonly List<string>? _dbg_in_poll;

        /// <summary>
        /// Agent cap handed to the ring-all and skill-based ring-all strategies.
        /// </summary>
        private const int MaxAgentsInRingAll = 1000;
        /// <summary>
        /// Delay handed to scheduler.ScheduleTaskIn before UnattendedAction runs.
        /// </summary>
        private const long MaxUnattendedTime = 1000;

        public CallsQ(
            AllQueueCalls queueCalls,
            PollingCallList callList,
            ILoggerFactory loggerFactory,
            IOmCallsManager omCallsManager,
            IPhoneSystem phoneSystem,
            IGlobals globals,
            IPollProcessor pollProcessor,
            IDbWriter dbWriter,
            IQCfgMgr cfgMgr,
            IScheduler scheduler,
            Queue qcfg)
        {
            this.logger = loggerFactory.CreateLogger<CallsQ>();
            this.queueCalls = queueCalls;
            this.callList = callList;
            this.loggerFactory = loggerFactory;
            this.omCallsManager = omCallsManager;
            this.phoneSystem = phoneSystem;
            _qcfg = qcfg;
            this.globals = globals;
            this.pollProcessor = pollProcessor;
            this.dbWriter = dbWriter;
            this.cfgMgr = cfgMgr;
            this.scheduler = scheduler;
            // Neither this id nor Number is refreshed later.
            UID = _qcfg.GetHashCode();
            Number = _qcfg.Number;
            _dbg_in_service = [];
            _dbg_in_poll = [];
            // Config values are read here, but nothing subscribes to calls or creates agents until
            // Initialize is called.
            UpdateParams(_qcfg);
            // Seeds the last seen RESET_STATS value, so the first UpdateConfig resets statistics
            // only if the value has changed since construction.
            _reset_stats = cfgMgr.GetQCfgParam(_qcfg, "RESET_STATS", "")!;
            Stats = new(loggerFactory.CreateLogger<EnumBasedSnapshot<QCounters>>(), phoneSystem, "T0.Q" + Number);
        }

        internal void Initialize()
        {
            try
            {
                LogMessages.CreatingQueue(logger, IsPriorityQueue ? "Priority" : "Normal", Number!, QCfg!.PollingStrategy);
                // The strategy is created before the agents, so _poll_strat is already set when
                // the first calls arrive.
                InitPollingStrategy();
                omCallsManager.OnNewCall += OmCallsManager_OnNewCall;
                // Agents are built from a clone of the config, and the using statement disposes
                // the clone when the try block ends.
                using var c = QCfg!.Clone() as Queue;
                foreach (var member in c!.QueueAgents)
                    {
                    AddNewAgent(member);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failure partway through leaves the queue
                // with whatever steps had already finished, for example subscribed but holding
                // only some of the agents.
                LogMessages.Exception(logger, $"CallsQ.Initialize()", ex);
            }
        }
        private void OmCallsManager_OnNewCall(IncomingCall call)
        {
             // The event is raised for every new call omCallsManager sees; this queue keeps only
             // those whose ToUser equals its Number.
             if (call.Info.ToUser == Number)
            {
                _phone_OnNewCall(call);
            }
        }

        private void AddNewAgent(QueueAgent agent)
        {
            // Each QAgent wraps the global agent object for the member's DN and keeps a back
            // reference to this queue.
            var newAgent = new QAgent(loggerFactory, phoneSystem, dbWriter, globals.CreateAgent(agent.DN), this, agent);
            lock(_agents)
            {
                _agents.Add(newAgent);
            }
            // Both timestamps get the same current time, so a new member starts with equal login
            // and logout stamps.
            newAgent.Stats.SetCounter(ACounters.LastLogInUtc, DateTime.UtcNow.Ticks);
            newAgent.Stats.SetCounter(ACounters.LastLogOutUtc, DateTime.UtcNow.Ticks);
        }

        internal int GetAgentsPosition(QAgent qAgent)
        {
            lock (_agents)
            {
                // Returns -1 when the agent is not a member.
                return _agents.IndexOf(qAgent);
            }
        }

        internal List<QAgent> SelectAgentsForPoll(QCall qc)
        {
            if (_poll_strat != null)
            {
                QAgent[] c;
                lock (_agents)
                {
                    // The snapshot lets the strategy run without holding the agent lock.
                    c = [.. _agents];
                }
                // PollIndex is passed by ref so the strategy can move this call's own position on
                // from round to round; an empty list comes back when no strategy exists yet.
                return _poll_strat.Select(qc, c, ref qc.PollIndex);
            }
            return [];
        }

        /// <summary>
        /// True when no strategy has been created.
        /// </summary>
        internal bool CanSkipOthercalls => _poll_strat?.CanSkipOthercalls ?? true;

        internal void ReleaseAgents(List<QAgent> avail_agents, QCall qc)
        {
            // The caller passes the agents it reserved for qc; each releases its reservation for
            // that call only.
            foreach (var agent in avail_agents)
            {
                agent.Unreserve(qc);
            }
        }

        internal PollingCall MakePollingCall(QCall qc, QAgent qa)
        {
            var c = qc.IncomingCall;
            // When the QCall has no IncomingCall the method returns null despite its non-nullable
            // return type, so callers have to check the result.
            if (c != null)
            {
                // The ring timeout is the owning queue's PollRoundDuration in whole seconds, so a
                // 15-second round gives 15.
                var newPollCall = new PollingOmCall(loggerFactory, c, phoneSystem, (int)qc.OwnerQueue.PollRoundDuration.TotalSeconds);
                return new PollingCall(callList, loggerFactory.CreateLogger<PollingCall>(), globals, dbWriter, cfgMgr, qc, qa, newPollCall);
            }
            return null!;
        }

        internal QAgent? FindAgent(string agdn)
        {
            lock (_agents)
            {
                // The first member whose ANumber matches, or null.
                return _agents.FirstOrDefault(x => x.ANumber == agdn);
            }
        }

        private void InitPollingStrategy()
        {
            // The number passed to the hunt strategies is the group size, 1 or 3. Every branch,
            // including the default, assigns a strategy, so _poll_strat is never null after this
            // method runs; an unknown type is logged and falls back to round robin.
            switch (_qcfg!.PollingStrategy)
            {
                case PollingStrategyType.RingAll:
                    _poll_strat = new PS_RingAll(MaxAgentsInRingAll);
                    break;
                case PollingStrategyType.HuntInOrderSimultaneously:
                    _poll_strat = new PS_HuntOrdered(1);
                    break;
                case PollingStrategyType.HuntInOrderInGroupsOf3:
                    _poll_strat = new PS_HuntOrdered(3);
                    break;
                case PollingStrategyType.HuntRandomlySimultaneously:
                    _poll_strat = new PS_HuntRandom(1);
                    break;
                case PollingStrategyType.HuntRandomlyInGroupsOf3:
                    _poll_strat = new PS_HuntRandom(3);
                    break;
                case PollingStrategyType.RoundRobin:
                    _poll_strat = new PS_RoundRobin(1);
                    break;
                case PollingStrategyType.LongestWaitingAgent:
                    _poll_strat = new PS_LongestWaiting(logger);
                    break;
                case PollingStrategyType.LeastTalkTime:
                    _poll_strat = new PS_LeastTalk(logger);
                    break;
                case PollingStrategyType.FewestCalls:
                    _poll_strat = new PS_FewestAnswered(logger);
                    break;
                case PollingStrategyType.SkillsBasedRing:
                    _poll_strat = new PS_SkillRouting_RingAll(logger, MaxAgentsInRingAll);
                    break;
                case PollingStrategyType.SkillsBasedHunt:
                    _poll_strat = new PS_SkillRouting_HuntRandom(logger);
                    break;
                case PollingStrategyType.SkillsBasedRouting:
                    _poll_strat = new PS_SkillRouting_NextAgent(logger);
                    break;
                case PollingStrategyType.SkillsBasedFewestCalls:
                    _poll_strat = new PS_SkillRouting_FewestAnswered(logger);
                    break;
                default:
                    LogMessages.UnknownPollingStrategy(logger, _qcfg.PollingStrategy);
                    _poll_strat = new PS_RoundRobin(1);
                    break;
            }
        }

        private void UpdateParams(Queue qcfg)
        {
            _registered = qcfg.IsRegistered;
            // Any value other than "0" turns priority on, so "1" and "yes" both enable it.
            IsPriorityQueue = cfgMgr.GetQCfgParam(qcfg, "PRIORITY", "0") != "0";
            // Parsed as uint, so a negative or non-numeric value such as "abc" falls back to 2,
            // while "30" gives 30.
            WrapupTime = uint.TryParse(cfgMgr.GetQCfgParam(qcfg, "WRAPUP_TIME", "2"), out var wt) ? wt : 2;
            TooLongWaitTime = uint.TryParse(cfgMgr.GetQCfgParam(qcfg, "TOO_LONG_WAIT_NOTIFY_TIME", "0"), out var tlw) ? tlw : 0;
            CBDialPrefix = cfgMgr.GetQCfgParam(qcfg, "CB_DIAL_PREFIX", "")!;
            // Parsed as int, so negative values are kept; -1 is the fallback.
            CBEnabledTime = (int.TryParse(cfgMgr.GetQCfgParam(qcfg, "CALLBACK_ENABLE_TIME", "-1"), out var tt)) ? tt : -1;
            // Unparsable values give 0, which QueueIsFull treats as unlimited.
            MaxCallsIn = uint.TryParse(cfgMgr.GetQCfgParam(qcfg, "MAXCALLERSINQUEUE", "0"), out var maxin) ? maxin : 0;
            // The TryParse result is ignored; a failed parse leaves optout_v at 0, which means
            // Disabled. A value of 1 gives OptOut, and any other number, such as 2 or 7, gives
            // OptIn.
            uint.TryParse(cfgMgr.GetQCfgParam(qcfg, "OPTOUTREC", "0"), out uint optout_v);
            if (optout_v == 0)
                RecOptions = RecOptOptions.Disabled;
            else if (optout_v == 1)
                RecOptions = RecOptOptions.OptOut;
            else
                RecOptions = RecOptOptions.OptIn;
            // Both the queue's EnableIntro flag and a parameter value other than "0" are required.
            PlayFullIntroPrompt = qcfg.EnableIntro && cfgMgr.GetQCfgParam(qcfg, "PLAY_FULL_INTRO_PROMPT", "0") != "0"!;
            // The default passed is null, so an unset parameter leaves no prompt set id.
            PromptSetID = cfgMgr.GetQCfgParam(qcfg, "PROMPTSETID", null);
            // Only the exact value "1" selects Auto; everything else, "yes" included, gives
            // Manual.
            AvailabilityMode = ((cfgMgr.GetQCfgParam(qcfg, "AGENT_AVAILABILITY_MODE", "0") == "1")) ? AgentAvailabilityMode.Auto : AgentAvailabilityMode.Manual;
            StopBackgroundWhenPrompt = cfgMgr.GetQCfgParam(qcfg, "STOP_BACKGROUND_ON_PROMPT", "0") == "1";
            // The property dump is built only at trace level, and any property named Password is
            // masked as ***.
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace(
                    "{Object} properties:\r\n{Data}",
                    this,
                    qcfg.GetProperties().Select(prop => prop.Name + " = " + (prop.Name == "Password" ? "***" : prop.Value)).Print("\r\n")
                );
            }
        }

        internal void UpdateConfig(Queue qcfg)
        {
            // The strategy comparison must happen before _qcfg is replaced below; once it is
            // replaced, the old strategy type is no longer available.
            var has_new_polling_strat = _qcfg!.PollingStrategy != qcfg.PollingStrategy;
            LogMessages.QCfgChanged(logger, this, false, has_new_polling_strat);
            UpdateParams(qcfg);
            var reset_stats = false;
            var reset_stats_str = cfgMgr.GetQCfgParam(qcfg, "RESET_STATS", "");
            if (reset_stats_str != _reset_stats)
            {
                _reset_stats = reset_stats_str;
                reset_stats = true;
                // The current strategy is re-initialized with the existing member list, before
                // membership is rebuilt below.
                if (_poll_strat != null)
                {
                    lock (_agents)
                    {
                        _poll_strat.Initialize(_agents);
                    }
                }
                // The four current gauges are carried into the new snapshot, so later decrements
                // from calls already in progress start from the right values; totals such as
                // TotalCallsIn start again from zero.
                var curr = Stats.GetCounter(QCounters.CurCallsIn);
                var poll = Stats.GetCounter(QCounters.CurCallsPolling);
                var serv = Stats.GetCounter(QCounters.CurCallsServicing);
                var wait = Stats.GetCounter(QCounters.CurCallsWaiting);
                Stats = new EnumBasedSnapshot<QCounters>(loggerFactory.CreateLogger<EnumBasedSnapshot<QCounters>>(), phoneSystem, "T0.Q" + Number);
                Stats.AddCounter(QCounters.CurCallsIn, curr);
                Stats.AddCounter(QCounters.CurCallsPolling, poll);
                Stats.AddCounter(QCounters.CurCallsServicing, serv);
                Stats.AddCounter(QCounters.CurCallsWaiting, wait);
                // The report is built after the swap, so it shows the new snapshot with the
                // carried-over gauges.
                StringBuilder stat = new StringBuilder(2048);
                PrintReport(stat);
                LogMessages.Statistics(logger, stat);
            }
            _qcfg = qcfg;
            var new_agents = qcfg.QueueAgents.Select(x => x.DN);
            List<QAgent> to_remove;
            lock (_agents)
            {
                // Members whose DN is no longer configured are removed, and each is told it has
                // left this queue after the lock is released.
                to_remove = _agents.Where(qa => !new_agents.Contains(qa.DNCfg)).ToList();
            }
            foreach (var agent in to_remove)
            {
                lock (_agents)
                {
                    _agents.Remove(agent);
                }
                agent.OnQueueMembershipChanged(this, false);
            } // foreach
            Dictionary<DN, QAgent> cfgForAgent;
            lock (_agents)
            {
                // The remaining agents are indexed by DN so existing QAgent objects, with their
                // state and stats, can be reused; ToDictionary requires each DNCfg to be unique
                // among them.
                cfgForAgent = _agents.ToDictionary(x => x.DNCfg, x => x);
                _agents.Clear();
            }
            foreach (var member in qcfg.QueueAgents)
            {
                if (cfgForAgent.TryGetValue(member.DN, out var oldState))
                {
                    // The kept agent gets its new member settings and is put back in config order;
                    // its stats are reset only when RESET_STATS changed.
                    oldState.UpdateAgent(member);
                    // add at the end of the queue
                    lock (_agents)
                    {
                        _agents.Add(oldState);
                    }
                    if (reset_stats)
                    {
                        oldState.ResetStats();
                    }
                }
                else
                {
                    // A DN not seen before becomes a new QAgent with fresh login and logout
                    // stamps.
                    AddNewAgent(member);
                }
            } // foreach
            // The strategy is replaced only when its type changed, and only after membership is
            // final.
            if (has_new_polling_strat)
            {
                InitPollingStrategy();
            }
            PrintQueueConfig();
        } // UpdateConfig

        /// <summary>
        /// Writes a readable dump of the settings and of each agent's state to the log; it expects
        /// _poll_strat to exist, which Initialize provides.
        /// </summary>
        private void PrintQueueConfig()
        {
            var sb = new StringBuilder();
            sb.AppendFormat(
                "Queue {0} (uid={1}) {2} - {3}",
                Number,
                UID,
                (IsPriorityQueue ? "Priority" : "Normal"),
                (_registered ? "is registered" : "is NOT registered")
            ).AppendLine();
            sb.AppendFormat(" Polling: strategy - {0}, max. round time = {1}, max. poll time = {2}",
                _poll_strat!.Name(),
                PollRoundDuration,
                MaxCallDuration
            ).AppendLine();
            sb.AppendFormat(" Music on hold: {0}",
                _qcfg!.OnHoldFile
            ).AppendLine();
            if (_qcfg!.EnableIntro)
            {
                sb.AppendFormat(" Intro prompt: {0}",
                    _qcfg.IntroFile
                ).AppendLine();
            }
            else
            {
                sb.AppendLine(" Intro prompt: disabled");
            }
            if (_qcfg!.AnnounceQueuePosition)
            {
                sb.AppendFormat(" Position announcement interval: {0}", _qcfg.AnnouncementInterval).AppendLine();
            }
            else
            {
                sb.AppendLine(" Position announcement interval: disabled");
            }
            sb.AppendFormat(" Callback: dial prefix = '{0}', enabled time = {1}",
                CBDialPrefix,
                CBEnabledTime
            ).AppendLine();
            sb.AppendFormat(" Wrap-up time: {0}, SLA time: {1}",
                WrapupTime, TooLongWaitTime
            ).AppendLine();
            sb.AppendLine(" - Agents -");
            QAgent[] members;
            lock (_agents)
            {
                // Agents are copied so their states can be read and formatted without holding the
                // lock.
                members = _agents.ToArray();
            }
            foreach (var qAgent in members)
            {
                    var state = qAgent.AvailState;
                    sb.AppendFormat("  * {0}: {1}", qAgent, state);
                    switch (state)
                    {
                        case Agent.Availability.OnCall:
                            // An agent on a call has its DN's active connections listed by call
                            // id, unless the DN is null.
                            if (qAgent.DNCfg is null)
                            {
                                sb.AppendLine(" - DN is null");
                                break;
                            }
                            sb.AppendFormat(
                                " - in calls: {0}",
                                qAgent.DNCfg.GetActiveConnections().Select(ac => ac.CallID).Print(", ")
                            ).AppendLine();
                            break;
                        case Agent.Availability.ReservedForPoll:
                            sb.AppendFormat(" - reserved for Queue UID {0}", qAgent.ReservedFor_dbg).AppendLine();
                            break;
                        default:
                            sb.AppendLine();
                            break;
                    }
            } // foreach
            LogMessages.QCfgPrint(logger, sb);
        } // PrintQueueConfig

        /// <summary>
        /// The action GetNoAnswerDestination chooses for a caller nobody answered.
        /// </summary>
        internal enum NoAnswerBehaviour
        {
            EndCall,
            PlayPromptAndTransfer,
            SilentTransfer, Callback
        }

        /// <summary>
        /// Maps the queue's no-answer forwarding to an action and a number to dial. The internal
        /// destination types need an Internal target, or they fall through to EndCall; External
        /// dials the configured external string; Message makes a SIP URI with user=vmail for a
        /// silent transfer; CallBack dials nothing. Any unlisted type, missing forwarding or
        /// exception also ends the call.
        /// </summary>
        internal NoAnswerBehaviour GetNoAnswerDestination(out string dial, out DestinationType dest_type)
        {
            try
            {
                if (QCfg != null && QCfg.ForwardNoAnswer != null)
                {
                    dest_type = QCfg.ForwardNoAnswer.To;
                    switch (QCfg.ForwardNoAnswer.To)
                    {
                        case DestinationType.VoiceMail: // answering machine
                        case DestinationType.IVR: // other IVR
                        case DestinationType.Extension: // other extension
                        case DestinationType.FollowMeMsg: // followme
                        case DestinationType.NamedLittleHelper: // NLH
                            if (QCfg.ForwardNoAnswer.Internal != null)
                            {
                                dial = QCfg.ForwardNoAnswer.Internal.Number;
                                return NoAnswerBehaviour.PlayPromptAndTransfer;
                            }
                            break;
                        case DestinationType.External: // external - PSTN
                            dial = QCfg.ForwardNoAnswer.External;
                            return NoAnswerBehaviour.PlayPromptAndTransfer;
                        case DestinationType.Message: // Leave message
                            if (QCfg.ForwardNoAnswer.Internal != null)
                            {
                                dial = Helpers.MakeSipUri(logger, QCfg.ForwardNoAnswer.Internal.Number, "user=vmail");
                                return NoAnswerBehaviour.SilentTransfer;
                            }
                            break;
                        case DestinationType.CallBack:
                            dial = "";
                            return NoAnswerBehaviour.Callback;
                    } // switch
                } // if
            }
            catch (Exception ex)
            {
                LogMessages.Exception(logger, "GetNoAnswerDestination", ex);
            } // catch
            // The fallthrough overwrites dest_type with the default value; for example To =
            // Extension with a null Internal returns EndCall and the default destination type.
            dial = "";
            dest_type = default;
            return NoAnswerBehaviour.EndCall;
        } // GetNoAnswerDestination

        internal void Stop()
        {
            // Unsubscribing first stops new calls from being added while the existing ones are
            // ended.
            omCallsManager.OnNewCall -= OmCallsManager_OnNewCall;
            List<QCall> calls;
            lock (_calls)
            {
                // The list is copied and cleared under the lock, and NoAnswer runs outside it; an
                // exception from one call is swallowed so the remaining calls are still ended.
                calls = new List<QCall>(_calls);
                _calls.Clear();
            } // lock
            foreach (var call in calls)
            {
                try
                {
                    call.NoAnswer(QCall.NoAnswerCause.QueueUnattended);
                }
                catch
                {
                }
            } // foreach
        } // Stop

        public override string ToString()
        {
            return "Q:" + Number!;
        }
        private void OnNewIncomingCall(IncomingCall incall)
        {
            // The QCall is created before the lock, and call.Initialize runs only after the call
            // is already in _calls.
            var call = new QCall(
                queueCalls,
                loggerFactory,
                phoneSystem,
                pollProcessor,
                dbWriter,
                cfgMgr,
                scheduler,
                this,
                incall);
            HashSet<string> uniqTicketIDs;
            int curr_calls;
            lock (_calls)
            {
                uniqTicketIDs = new HashSet<string>(_calls.Select(x => x.TicketId));
                // Counts distinct ticket ids including the new call: queued tickets A, A and B give 2,
                // so an arrival with ticket B keeps 2, while an arrival with C gives 3.
                curr_calls = uniqTicketIDs.Count + (uniqTicketIDs.Contains(incall.TicketId) ? 0 : 1);
                _calls.Add(call);
            }
            call.Initialize(taken_out: false);
            // CurCallsIn is written after Initialize, using the count worked out before the add.
            Stats.SetCounter(QCounters.CurCallsIn, curr_calls);
        }

        internal bool QueueIsFull()
        {
            // The limit applies only when cfgMgr.IsCCE() is true and MaxCallsIn is nonzero.
            if (!cfgMgr.IsCCE() || MaxCallsIn == 0) return false;
            HashSet<string> uniqTicketIDs;
            lock (_calls)
            { 
                uniqTicketIDs = new HashSet<string>(_calls.Select(x=>x.TicketId));
            }
            // Counts distinct tickets against a strict greater-than: with MaxCallsIn 5, five
            // tickets give false and six give true.
            return uniqTicketIDs.Count > MaxCallsIn;
        }

        internal void OnAgentLoginStatusChanged(int agent_uid, bool logged)
        {
            QAgent? agent = null;
            try
            {
                lock (_agents)
                {
                    // Single throws InvalidOperationException when no member, or more than one,
                    // has this id; the catch below turns that into a trace message.
                    agent = _agents.Single(ag => ag.AgentId == agent_uid);
                }
                agent.OnLoginStatusChanged(UID, logged);
            }
            catch (InvalidOperationException)
            {
                logger.LogTrace("Log-{Status} error: Agent {Id} is not on members' list of Queue {Number}",
                    (logged ? "In" : "Out"), agent_uid, Number);
            }

            // Whatever happened above, once at least one member is available, any pending
            // unattended task is cancelled under the same lock OnUnattended uses.
            if (!IsUnattended)
            {
                lock (this)
                {
                    if (_unattended is not null)
                    {
                        // cancel unattended action, the queue has someone logged in
                        scheduler.CancelScheduledTask(_unattended);
                        _unattended = null;
                    }
                }
            }
        }

        internal void OnQCallStarted(QCall qCall)
        {
            // Nothing in this class decrements CurCallsWaiting.
            Stats.IncCounter(QCounters.TotalCallsIn);
            Stats.IncCounter(QCounters.CurCallsWaiting);
        }

        /// <summary>
        /// Rebuilds the queue statistics and those of each current member, using a snapshot of the
        /// members.
        /// </summary>
        internal void ReinitStatistics()
        {
            Stats.RecreateStatistics();
            QAgent[] members;
            lock (_agents)
            {
                members = [.. _agents];
            }
            foreach (var agent in members)
            {
                agent.Stats.RecreateStatistics();
            }
        }

        internal void OnQCallFinished(QCall qc)
        {
            long curr_calls = 0;
            lock (_calls)
            {
                _calls.Remove(qc);
                // CurCallsIn is set here to the plain list length, while OnNewIncomingCall counts
                // distinct ticket ids.
                curr_calls = _calls.Count;
            }
            Stats.SetCounter(QCounters.CurCallsIn, curr_calls);
        }

        private void _phone_OnNewCall(IncomingCall incall)
        {
            LogMessages.CallStarted(logger, incall.CallGUID);
            OnNewIncomingCall(incall);
        }

        /// <summary>
        /// Returns -1 when the call has no ticket id, 0 while it is in the WaitingInPoll state, and
        /// otherwise its 1-based rank among waiting calls sorted by TicketId. For example, waiting
        /// tickets T3, T1 and T2 sort to T1, T2, T3, so T2 gets 2; a call that is not waiting gets
        /// -1.
        /// </summary>
        internal int GetCallPosition(QCall qc)
        {
            var ticketId = qc?.IncomingCall?.TicketId;
            if (ticketId is null) return -1;
            if (qc!.State == QCallState.WaitingInPoll) return 0;
            List<string> ids;
            lock (_calls)
            {
                ids = _calls.Where(x => x.IsWaiting).Select(x => x.TicketId).OrderBy(x => x).ToList();
            }
            var idx = ids.IndexOf(ticketId);
            return idx != -1 ? idx + 1 : -1;
        }

        internal void OnUnattended()
        {
            lock (this)
            {
                if (_unattended is null)
                {
                    // Only one task is scheduled at a time; later calls do nothing while one is
                    // pending, and OnAgentLoginStatusChanged cancels it when an agent becomes
                    // available.
                    _unattended = scheduler.ScheduleTaskIn(UnattendedAction, MaxUnattendedTime);
                    logger.LogTrace("Scheduled 'Unattended' action for Queue {Queue}", this);
                }
            }
        }

        internal void UnattendedAction()
        {
            List<QCall> calls;
            lock (this)
            {
                // The handle is cleared first so that a new task can be scheduled later.
                _unattended = null;
            }
            // Availability is checked again because an agent may have become available during the
            // delay.
            if (!IsUnattended) return;
            LogMessages.NoAgentsLoggedIn(logger, this);
            lock (_calls)
            {
                // The call list is copied so that NoAnswer can run on each call outside the lock.
                calls = [.. _calls];
            }
            foreach (var qCall in calls)
            {
                qCall.NoAnswer(QCall.NoAnswerCause.QueueUnattended);
            }
        }

        internal void PrintReport(StringBuilder sb)
        {
            List<QCall> calls;
            lock (_calls)
            {
                calls = [.. _calls];
            }
            var curr = Stats.GetCounter(QCounters.CurCallsIn);
            // act is the real list length and stat is the CurCallsIn counter; the two can differ,
            // since they are counted differently.
            sb.AppendFormat("  * Queue {0} cin: act={1}/stat={2} poll={3} serv={4}\r\n",
                Number, calls.Count, curr, Stats.GetCounter(QCounters.CurCallsPolling), Stats.GetCounter(QCounters.CurCallsServicing));
            foreach (var qc in calls)
            {
                qc.PrintReport(sb);
            }
            if (_dbg_in_poll is not null)
            {
                sb.AppendLine("    # Calls in polling pool:");
                lock (_dbg_in_poll)
                {
                    foreach (var s in _dbg_in_poll)
                        sb.AppendLine("      P> " + s);
                }
            }
            if (_dbg_in_service is not null)
            {
                sb.AppendLine("    # Calls in servicing pool:");
                lock (_dbg_in_service)
                {
                    foreach (var s in _dbg_in_service)
                        sb.AppendLine("      S> " + s);
                }
            }
        }

        internal void ServiceStarted(QCall qCall)
        {
            // Paired with ServiceFinished; the two keep the servicing counter and GUID list in
            // step.
            Stats.IncCounter(QCounters.CurCallsServicing);
            if (_dbg_in_service is not null)
            {
                lock (_dbg_in_service)
                {
                    _dbg_in_service.Add(qCall.InCallGUID);
                }
            }
        }

        internal void ServiceFinished(QCall qCall)
        {
            Stats.DecCounter(QCounters.CurCallsServicing);
            if (_dbg_in_service is not null)
            {
                lock (_dbg_in_service)
                {
                    _dbg_in_service.Remove(qCall.InCallGUID);
                }
            }
        }

        internal void PollStarted(QCall qCall)
        {
            // Paired with PollFinshed; the two keep the polling counter and GUID list in step.
            Stats.IncCounter(QCounters.CurCallsPolling);
            if (_dbg_in_poll is not null)
            {
                lock (_dbg_in_poll)
                {
                    _dbg_in_poll.Add(qCall.InCallGUID);
                }
            }
        }

        internal void PollFinshed(QCall qCall)
        {
            Stats.DecCounter(QCounters.CurCallsPolling);
            if (_dbg_in_poll is not null)
            {
                lock (_dbg_in_poll)
                {
                    _dbg_in_poll.Remove(qCall.InCallGUID);
                }
            }
        }
    }
}
