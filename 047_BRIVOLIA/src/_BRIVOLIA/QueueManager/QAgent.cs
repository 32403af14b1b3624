/*
 * Binds one shared Agent to one queue and keeps that pair's statistics. Reserve, servicing,
 * serviced and rejected calls are passed to the shared Agent. Once the OnDeleted callback clears
 * that reference, these calls do nothing, while their logging still happens. Login and logout
 * events update the attendance counters and are written to the database, and ResetStats replaces
 * all counters except attendance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
    public class QAgent
    {
        private readonly ILogger<QAgent> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly SOLLAVEX.Configuration.IPhoneSystem phoneSystem;
        private readonly IDbWriter dbWriter;

        // primary key
        internal int AgentId { get; private set; }
        /// <summary>
        /// Together with AgentId this forms the key: one QAgent for each agent in each queue.
        /// </summary>
        internal int QueueId { get; private set; }

        internal EnumBasedSnapshot<ACounters> Stats { get; private set; }
        internal string Name { get; private set; }
        internal string QNumber { get; private set; }
        internal string ANumber { get; private set; }

        internal DN DNCfg => this.Agent?.DNCfg;

        /// <summary>
        /// Falls back to "endcall" once the shared agent is gone.
        /// </summary>
        internal string DialingNumber => this.Agent?.DialNumber ?? "endcall";

        /// <summary>
        /// Reported as NotMember once the shared agent is gone.
        /// </summary>
        internal Agent.Availability AvailState => this.Agent?.IsAvailableForPoll(this.QueueId) ?? Agent.Availability.NotMember;

        internal string ShowState() => this.Agent?.ShowState();

        internal Dictionary<int, HashSet<uint>> ReservedFor_dbg => this.Agent?._reserved;

        internal Agent Agent { get; private set; }
        internal string SkillGroup { get; private set; } //Agent can bel in differnt skill grous in different queues

        internal QAgent(ILoggerFactory loggerFactory, SOLLAVEX.Configuration.IPhoneSystem phoneSystem, IDbWriter dbWriter, Agent agent, CallsQ cq, QueueAgent omAgent)
        {
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<QAgent>();
            this.phoneSystem = phoneSystem;
            this.dbWriter = dbWriter;
            this.Agent = agent;
            // Drops the reference when the shared agent is deleted, which turns the forwarding
            // members below into no-ops.
            agent.OnDeleted += () => this.Agent = null;
            this.AgentId = agent.UID;
            this.QueueId = cq.UID;
            this.QNumber = cq.Number;
            this.ANumber = agent.Number;
            this.Name = ANumber + "@" + QNumber;
            this.SkillGroup = omAgent.SkillGroup;
            // Counters are keyed by a name built from the queue and agent numbers; for example,
            // queue 800 and agent 101 give T0.Q800.A101.
            this.Stats = new EnumBasedSnapshot<ACounters>(loggerFactory.CreateLogger<EnumBasedSnapshot<ACounters>>(), phoneSystem, $"T0.Q{QNumber}.A{ANumber}");
        }

        internal void UpdateAgent(QueueAgent omAgent) 
        {
            this.SkillGroup = omAgent.SkillGroup;
        }

        internal void ResetStats()
        {
            // Uses the same key as the constructor; only the three attendance counters carry over,
            // and every other counter starts fresh.
            var new_stats = new EnumBasedSnapshot<ACounters>(loggerFactory.CreateLogger<EnumBasedSnapshot<ACounters>>(), phoneSystem, $"T0.Q{QNumber}.A{ANumber}");
            // Preserve attendance data
            new_stats.SetCounter(ACounters.LastLogInUtc, Stats.GetCounter(ACounters.LastLogInUtc));
            new_stats.SetCounter(ACounters.LastLogOutUtc, Stats.GetCounter(ACounters.LastLogOutUtc));
            new_stats.SetCounter(ACounters.TotalLoggedInTime, Stats.GetCounter(ACounters.TotalLoggedInTime));
            this.Stats = new_stats;
        }

        internal bool ReserveForPoll(QCall qc) => this.Agent?.Reserve(qc) ?? false;

        internal bool Unreserve(QCall qc)
        {
            var a = this.Agent;
            a?.Unreserve(qc);
            logger.LogTrace("Unreserved Agent {Agent} from {Call}", a, qc);
            // Returns whether an agent was present; the trace is written either way.
            return a != null;
        }

        internal void Servicing(QCall qc)
        {
            this.Agent?.Servicing(qc); // states are updated inside
            LogMessages.AgentIsServicing(logger, this, qc.InCallGUID);
        }

        internal void Serviced(QCall qc)
        {
            this.Agent?.Serviced(qc.InCallGUID, qc.OwnerQueue);
            LogMessages.AgentDoneServicing(logger, this, qc.InCallGUID);
        }

        internal void Rejected(QCall qc)
        {
            this.Agent?.Rejected(qc.InCallGUID);
            LogMessages.AgentDroppedBeforeService(logger, this, qc.InCallGUID);
        }

        /// <summary>
        /// Ticks since the later of the last login and the last service, i.e. idle time in the
        /// queue; for example, a login at tick 1000 and a service at 5000 give 4000 when now is
        /// 9000.
        /// </summary>
        internal long WaitingInQueue
        {
            get
            {
                try
                {
                    var login = Stats.GetCounter(ACounters.LastLogInUtc);
                    var serviced = Stats.GetCounter(ACounters.LastServicedUtc);
                    var now = DateTime.UtcNow.Ticks;
                    if (login > serviced)
                        return now - login;
                    else
                        return now - serviced;

                }
                catch (Exception)
                {
                    // will never throw but ll leave it here anyway
                }
                return 0;

            }
        }

        internal long TotalTalkTime => Stats.GetCounter(ACounters.TotalTalkTime);

        internal long TotalServiced => Stats.GetCounter(ACounters.TotalCallsServiced);

        public override string ToString()
        {
            return "QA:" + Name;
        }

        /// <summary>
        /// On joining, logs the agent's position in the queue; in both cases the shared agent is
        /// then asked to refresh.
        /// </summary>
        internal void OnQueueMembershipChanged(CallsQ cq, bool is_member)
        {
            if (is_member)
            {
                LogMessages.AgentPlaced(logger, this, cq, cq.GetAgentsPosition(this));
            }
            else
            {
                LogMessages.AgentRemoved(logger, this, cq);
            }
            this.Agent?.Update();
        }

        /// <summary>
        /// Timestamps move only on a real transition. A login is stamped only when the last logout
        /// is at or after the last login, or no login has been recorded. A logout is stamped only
        /// when the last login is at or after the last logout. So a repeated event keeps the first
        /// time, while the database record is written on every call.
        /// </summary>
        internal void OnLoginStatusChanged(int quid, bool logged_in)
        {
            var login = Stats.GetCounter(ACounters.LastLogInUtc);
            var logout = Stats.GetCounter(ACounters.LastLogOutUtc);
            if (logged_in)
            {
                if (logout >= login || login == 0)
                    Stats.SetCounter(ACounters.LastLogInUtc, DateTime.UtcNow.Ticks);
                dbWriter.AgentLogInfo(QNumber, ANumber, true);
            }
            else
            {
                if (login >= logout)
                {
                    Stats.SetCounter(ACounters.LastLogOutUtc, DateTime.UtcNow.Ticks);
                    // Time is added to TotalLoggedInTime only if a login was ever recorded; for
                    // example, a login at tick 1,000,000 and a logout at 4,000,000 add 3,000,000
                    // ticks, which is 0.3 s.
                    if (login > 0) // changed login from last time
                        Stats.AddCounter(ACounters.TotalLoggedInTime, DateTime.UtcNow.Ticks - login);
                }
                dbWriter.AgentLogInfo(QNumber, ANumber, false);
            }
        }
    }
}
