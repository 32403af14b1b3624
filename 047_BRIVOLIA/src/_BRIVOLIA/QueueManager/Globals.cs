/*
 * Keeps the process-wide registries of Agent and CallsQ objects keyed by configuration ID and
 * builds them with the shared services passed in at startup. Each dictionary is guarded by locking
 * on itself. The list getters return copies, so callers can iterate without holding a lock. The
 * configuration manager and the database writer are factory delegates that are invoked afresh each
 * time an agent or queue is created.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using _BRIVOLIA.ExtensionUtils;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager
{
    public class Globals : IGlobals
    {
        private AllQueueCalls _queueCalls;
        private PollingCallList _callList;
        private ILoggerFactory _loggerFactory;
        private IOmCallsManager _omCallsManager;
        private IPhoneSystem _phoneSystem;
        private Func<IQCfgMgr> _cfgMgr;
        private IScheduler _scheduler;
        private IPollProcessor _pollProcessor;
        private Func<IDbWriter> _dbWriter;

        private readonly Dictionary<int, Agent> _agents;
        private readonly object _createAgentLock = new();
        private readonly Dictionary<int, CallsQ> _queues;

        public Globals(AllQueueCalls queueCalls, PollingCallList callList, ILoggerFactory loggerFactory, IOmCallsManager omCallsManager, IPhoneSystem phoneSystem, Func<IQCfgMgr> cfgMgr, IScheduler scheduler, IPollProcessor pollProcessor, Func<IDbWriter> dbWriter)
        {
            this._queueCalls = queueCalls;
            _callList = callList;
            _loggerFactory = loggerFactory;
            _omCallsManager = omCallsManager;
            _phoneSystem = phoneSystem;
            _cfgMgr = cfgMgr;
            _scheduler = scheduler;
            _pollProcessor = pollProcessor;
            _dbWriter = dbWriter;
            _agents = new Dictionary<int, Agent>();
            _queues = new Dictionary<int, CallsQ>();
        }
        public Agent CreateAgent(DN agdn)
        {
            int aguid = agdn.ID;
            // Returns the agent already registered for this DN ID, so repeated calls yield one
            // instance.
            Agent ag = Agent(aguid);
            if (ag != null)
                return ag;

            // Creations are serialised by their own lock, so a second caller finds the first
            // one's agent. _agents is not held while the agent is built: its monitor subscribes
            // to registration changes, whose callbacks look agents up under that lock.
            lock (_createAgentLock)
            {
                ag = Agent(aguid);
                if (ag != null)
                    return ag;
                ag = new Agent(_loggerFactory, _phoneSystem, this, _cfgMgr(), _scheduler, agdn);
                lock (_agents)
                {
                    _agents.Add(ag.UID, ag);
                }
            }
            // Initialize runs after registration and outside the lock, so Agent() can already find
            // the agent while it initialises.
            ag.Initialize();
            return ag;
        }
        public Agent Agent(int uid)
        {
            lock (_agents)
            {
                if (_agents.TryGetValue(uid, out var ag))
                {
                    return ag;
                }
            }
            return null;
        }

        public void RemoveAgent(int ag_uid) {
            lock(_agents) {
                _agents.Remove(ag_uid);
            }
        }
        public List<Agent> GetAllAgents() {
            lock(_agents) {
                // Returns a snapshot; later additions or removals are not reflected in it.
                return _agents.Values.ToList();
            }
        }

        public CallsQ CreateQueue(Queue qcfg)
        {
            // Unlike CreateAgent there is no lookup here, so every call builds a new queue.
            CallsQ q = new CallsQ(_queueCalls, _callList, _loggerFactory, _omCallsManager, _phoneSystem, this, _pollProcessor, _dbWriter(), _cfgMgr(), _scheduler, qcfg);
            lock (_queues)
            {
                // The indexer replaces any queue with the same ID; the replaced instance is only
                // dropped from the registry here.
                _queues[qcfg.ID] = q;
            }
            return q;
        }

        public CallsQ Queue(int uid)
        {
            lock (_queues)
            {
                if (_queues.TryGetValue(uid, out var q))
                {
                    return q;
                }
            }
            return null;
        }

        public List<CallsQ> GetAllQueues()
        {
            lock(_queues) {
                // A copy of the values, so callers can iterate while other threads add or remove
                // queues.
                return new List<CallsQ>(_queues.Values);
            }
        }

        public void RemoveQueue(int q_uid)
        {
            lock (_queues)
            {
                _queues.Remove(q_uid);
            }
        }

        public int GetQueueCount()
        {
            lock (_queues)
            {
                return _queues.Count;
            }
        }
        /// <summary>
        /// Clears both registries, taking each lock separately; the removed objects are not shut
        /// down here.
        /// </summary>
        public void Cleanup()
        {
            lock (_queues)
            {
                _queues.Clear();
            }
            lock (_agents)
            {
                _agents.Clear();
            }
        }
    }
}
