using Common = MyPhoneServer.Common;
/*
 * Keeps one call queue's live state and turns each change into a sparse protobuf message for the
 * clients watching that queue. The constructor builds a full snapshot from configuration. The
 * Update… methods compare new configuration, statistics or call data with the stored state, change
 * the stored state in place, and return either a QueueStat that holds only the changed parts with
 * Action Updated, or null when nothing changed. NotifyAll then sends such a delta unchanged to
 * managers and as trimmed copies to agents. The manager and agent id sets are shared state: Update
 * keeps them in step with configuration, and GetFullState and NotifyAll read them to choose each
 * client's view.
 */
namespace MyPhone.Notifications
{
    using System;
    using MyPhoneServer;
    using ProtoBuf;
    using System.Text;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Linq;
    using SOLLAVEX.Configuration;
    using ObjectModel = MyPhoneServer.ObjectModel;

    /// <summary>
    /// One class serves as both the stored full state and the sparse delta; protobuf-net leaves
    /// null members off the wire, so a delta carries only what was set on it.
    /// </summary>
    [ProtoContract(Name = "QueueStat")]
    public class QueueStat : BaseCallUpdater, IExtensibleExt, IExtensibleExtGeneric<QueueStat>, IExtensible
    {
        private ActionType? _Action;
        private int? _Id;
        private string? _Name;
        private string? _Number;
        private QueueAgents? _Agents;
        private QueueStatistics? _Stat;
        private LocalConnections? _WaitingCalls;
        private LocalConnections? _PollingCalls;
        private LocalConnections? _CallBackCalls;
        private bool? _Available;
        private IExtension? extensionObject;

        /// <summary>
        /// DN ids of queue managers; these clients receive the unfiltered state, including every
        /// agent's statistics.
        /// </summary>
        private readonly HashSet<int> clientsIds = new HashSet<int>();
        /// <summary>
        /// DN ids of queue agents; a DN may be in this set and in clientsIds at once.
        /// </summary>
        private readonly HashSet<int> agentsIds = new HashSet<int>();
        /// <summary>
        /// Agents that are not also managers, used as the recipient list for trimmed agent updates,
        /// so a DN that is both role types gets only the manager copy.
        /// </summary>
        private readonly HashSet<int> justAgents = new HashSet<int>();

        /// <summary>
        /// Ids of the membership records themselves, not DN ids; Update compares them with
        /// configuration first as a quick test of whether the agent set changed at all.
        /// </summary>
        private HashSet<int> QAlast = new HashSet<int>();
        /// <summary>
        /// Same record-id snapshot for the manager records.
        /// </summary>
        private HashSet<int> QMlast = new HashSet<int>();

        /// <summary>
        /// Used by the object initializers below that build small delta messages.
        /// </summary>
        public QueueStat()
        {
        }

        public QueueStat(SOLLAVEX.Configuration.Queue queue)
        {
            // Manager DN ids are collected first because justAgents is derived from them below.
            this.clientsIds.UnionWith(queue.QueueManagers.Select(x => x.DN.ID));

            // FullUpdate marks this object as the complete state a client is given first; later
            // deltas use Updated.
            this.Action = ActionType.FullUpdate;
            this.Id = queue.ID;
            this.Name = queue.Name;
            this.Number = queue.Number;
            // Queue summary statistics exist only when all licensed features are on; otherwise
            // Available is false and Stat stays null.
            if (Common.License.AllFeaturesEnabled)
            {
                this.Available = true;
                var ss = MyPhoneServer.ObjectModelCache.StatisticsStorage.GetQueueStat(queue);
                // No stored statistic for the queue leaves Stat null rather than sending an empty
                // one.
                if (ss != null)
                    this.Stat = new QueueStatistics(ss);
            }
            else
            {
                this.Available = false;
            }

            this.Agents = new QueueAgents(queue);
            this.agentsIds.UnionWith(queue.QueueAgentsSet.Select(x => x.DNRef.ID));

            // Example: managers {10,11} and agents {11,12} give justAgents {12}, so DN 11 is
            // handled only as a manager.
            this.justAgents.UnionWith(agentsIds.Where(x => !this.clientsIds.Contains(x)));

            this.WaitingCalls = new LocalConnections(Common.ClientManager.GetLocalConnections(queue));
            // Record ids (x.ID), unlike the DN ids above, seed the change test in Update.
            this.QMlast = new HashSet<int>(queue.QueueManagers.Select(x => x.ID));
            this.QAlast = new HashSet<int>(queue.QueueAgentsSet.Select(x => x.ID));
        }

        /// <summary>
        /// Tag numbers and names form the wire contract with clients, so changing them changes what
        /// clients decode.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return this._Action; }
            set { this._Action = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = "Id", DataFormat = DataFormat.TwosComplement)]
        public int? Id
        {
            get { return this._Id; }
            set { this._Id = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = "Name", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }

        [ProtoMember(4, IsRequired = false, Name = "Number", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? Number
        {
            get { return this._Number; }
            set { this._Number = value; }
        }

        [ProtoMember(5, IsRequired = false, Name = "Agents", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public QueueAgents? Agents
        {
            get { return this._Agents; }
            set { this._Agents = value; }
        }

        [ProtoMember(6, IsRequired = false, Name = "Stat", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public QueueStatistics? Stat
        {
            get { return this._Stat; }
            set { this._Stat = value; }
        }

        [ProtoMember(7, IsRequired = false, Name = "WaitingCalls", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public LocalConnections? WaitingCalls
        {
            get { return this._WaitingCalls; }
            set { this._WaitingCalls = value; }
        }

        [ProtoMember(8, IsRequired = false, Name = "PollingCalls", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public LocalConnections? PollingCalls
        {
            get { return this._PollingCalls; }
            set { this._PollingCalls = value; }
        }

        [ProtoMember(9, IsRequired = false, Name = "CallBackCalls", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public LocalConnections? CallBackCalls
        {
            get { return this._CallBackCalls; }
            set { this._CallBackCalls = value; }
        }

        /// <summary>
        /// False when the license lacks the full feature set, which tells clients why no queue
        /// statistics are sent.
        /// </summary>
        [ProtoMember(10, IsRequired = false, Name = "Available", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? Available
        {
            get { return this._Available; }
            set { this._Available = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            // Lazily creates protobuf-net extension storage, which keeps unknown fields when the
            // object is round-tripped.
            return Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
        }

        public bool IsManager(int id)
        {
            // Checks a DN id against the manager set only; an agent that is also a manager returns
            // true here and from IsAgent.
            return this.clientsIds.Contains(id);
        }

        public bool IsAgent(int id)
        {
            return this.agentsIds.Contains(id);
        }

        /// <summary>
        /// The manager test comes first, so a DN in both sets gets this stored object itself, not a
        /// copy; agents get a trimmed view, and any other id gets null.
        /// </summary>
        internal QueueStat? GetFullState(int clientId)
        {
            if (this.clientsIds.Contains(clientId))
            {
                return this;
            }
            else if (this.agentsIds.Contains(clientId))
            {
                return AgentDataFor(this, clientId);
            }

            return null;
        }

        /// <summary>
        /// Decides whether agents need a trimmed copy. When there is no queue statistic, or the
        /// license is full, a copy is needed only if some agent carries statistics; otherwise the
        /// queue summary must be removed, so a copy is always needed.
        /// </summary>
        private static bool NeedsAgentPatch(QueueStat? qs)
        {
            if (qs == null || qs.Stat == null || Common.License.AllFeaturesEnabled)
            {
                return qs?.Agents?.Items.Any(x => x.Stat != null) ?? false;
            }

            // agents don't have access to queue summary statistic, we need to clear it,
            // and ignore other agents statistic, but we copy QueueStat to not mess the original one!
            return true;
        }

        /// <summary>
        /// Returns the original when no trimming is needed. Otherwise it works on a protobuf-net
        /// deep clone, so the stored state is left alone. Example: agents 12 and 13 both have Stat
        /// and clientId is 12, so the copy keeps 12's Stat and sets 13's to null.
        /// </summary>
        internal static QueueStat AgentDataFor(QueueStat qs, int clientId)
        {
            if (!NeedsAgentPatch(qs))
                return qs;

            var cqs = Serializer.DeepClone(qs);
            // Under a limited license, the queue summary is dropped for agents.
            if (!Common.License.AllFeaturesEnabled)
                cqs.Stat = null;


            if (cqs.Agents != null)
            {
                foreach (var a in cqs.Agents.Items)
                {
                    if (a.Id != clientId)
                        a.Stat = null;
                }
            }

            return cqs;
        }

        /// <summary>
        /// Like AgentDataFor, but it clears every agent's Stat, because one copy goes to many
        /// agents; NotifyAllInternal then sends each agent its own figures separately.
        /// </summary>
        internal static QueueStat CommonAgentData(QueueStat qs)
        {
            if (!NeedsAgentPatch(qs))
                return qs;

            var cqs = Serializer.DeepClone(qs);

            if (!Common.License.AllFeaturesEnabled)
                cqs.Stat = null;

            if (cqs.Agents != null)
            {
                foreach (var a in cqs.Agents.Items)
                {
                    a.Stat = null;
                }
            }

            return cqs;
        }

        /// <summary>
        /// Lets the caller choose the recipients; the instance overload below uses this queue's own
        /// managers and justAgents.
        /// </summary>
        public static void NotifyAll(QueueStat qsupd, HashSet<int>? managersList, HashSet<int>? agentsList)
        {
            NotifyAllInternal(qsupd, managersList, agentsList);
        }

        public void NotifyAll(QueueStat? qsupd)
        {
            // justAgents, not agentsIds, keeps managers who are also agents from getting a second,
            // trimmed copy.
            NotifyAllInternal(qsupd, this.clientsIds, this.justAgents);
        }

        /// <summary>
        /// Wraps the delta in a Queues container and sends it to managers unchanged, then to agents
        /// trimmed, and finally sends each agent a private message with its own statistics when
        /// trimming removed them.
        /// </summary>
        private static void NotifyAllInternal(QueueStat? qsupd, HashSet<int>? managersList, HashSet<int>? agentsList)
        {
            // A null delta means nothing changed, so nothing is sent.
            if (qsupd == null)
                return;

            // This container is reused for every send below, so the manager send has to happen
            // before its Items are replaced with the trimmed copy.
            var qs1 = new Queues();
            qs1.Action = ActionType.Updated;
            qs1.Items.Add(qsupd);

            if (managersList != null)
                Common.ClientManager.NotifyClients(managersList, qs1);

            // An empty or null agent list skips all trimming and cloning.
            if (agentsList != null && agentsList.Count > 0)
            {
                // agent with access to queue statistics will manually copy queue statistics to QueueStats
                // so we must clean other agent statistics from updates
                var cqsupd = CommonAgentData(qsupd);
                // A different reference means CommonAgentData made a trimmed copy; the same
                // reference means the original holds nothing agents must not see.
                if (!ReferenceEquals(cqsupd, qsupd))
                {
                    qs1.Items.Clear();
                    qs1.Items.Add(cqsupd);
                }

                // HideQueueCalls hides abandoned-call counts from agents whose role is below
                // "managers".
                if (Common.ClientManager.HideQueueCalls)
                {
                    // The per-agent loop is needed only when some item actually carries an
                    // abandoned count; otherwise one bulk send serves all agents.
                    if (qs1.Items.Any(x => x.Stat?.TotalCallsAbandoned != null))
                    {
                        Queues? qs2 = null;
                        foreach (var id in agentsList)
                        {
                            // Agents whose role is at least "managers" get the copy that still
                            // includes the abandoned count.
                            if (Common.ClientManager.RoleAtLeast(id, "managers"))
                            {
                                Common.ClientManager.NotifyClient(id, qs1);
                            }
                            else
                            {
                                // The stripped clone is built once, on the first agent below that
                                // role, and reused for the rest; cloning keeps qs1 intact for the
                                // agents with that role.
                                if (qs2 == null)
                                {
                                    qs2 = Serializer.DeepClone(qs1);
                                    foreach (var qs in qs2.Items)
                                        if (qs.Stat?.TotalCallsAbandoned != null)
                                            qs.Stat.TotalCallsAbandoned = null;
                                }

                                Common.ClientManager.NotifyClient(id, qs2);
                            }
                        }
                    }
                    else
                    {
                        Common.ClientManager.NotifyClients(agentsList, qs1);
                    }
                }
                else
                {
                    Common.ClientManager.NotifyClients(agentsList, qs1);
                }

                // agents got a cleaned copy, so send each agent its own statistics
                if (!ReferenceEquals(cqsupd, qsupd))
                {
                    // A delta without agents has no personal statistics to send.
                    if (qsupd.Agents != null)
                    {
                        // The container is reused a third time; it now carries only a minimal
                        // per-agent message.
                        qs1.Items.Clear();

                        // Only Id and one agent entry are set, so the client merges just that
                        // agent's Stat into its queue state.
                        var qscmp = new QueueStat
                        {
                            Id = qsupd.Id,
                            Action = ActionType.Updated,
                            Agents = new QueueAgents { Action = ActionType.Updated },
                        };
                        qs1.Items.Add(qscmp);

                        // Only agents that have statistics, an id and membership in agentsList are
                        // sent their figures; with the instance overload, managers are excluded
                        // because they already received everything.
                        foreach (var agent in qsupd.Agents.Items.Where(x => x.Stat != null && x.Id.HasValue && agentsList.Contains(x.Id.Value)))
                        {
                            qscmp.Agents.Items.Add(new QueueAgent { Id = agent.Id, Action = ActionType.Updated, Stat = agent.Stat });
                            Common.ClientManager.NotifyClient(agent.Id!.Value, qs1);
                            // Cleared after each send so the next agent does not get the previous
                            // agent's statistics. Example: agents 12 and 13 with statistics lead
                            // to two sends of one item each.
                            qscmp.Agents.Items.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the DN that owns the connection; for an external line or a missing DN, it asks the
        /// call-state snapshot whom the leg acts on behalf of. Only a DN in this queue's agent list
        /// is updated, and a non-null result from the agent becomes a one-agent delta.
        /// </summary>
        internal QueueStat? UpdateAgentCall(Operation op, SOLLAVEX.Configuration.ActiveConnection ac)
        {
            var dn = ac.DN;
            if (dn is SOLLAVEX.Configuration.ExternalLine || dn == null)
            {
                dn = SOLLAVEX.Configuration.OMCallCollector.CallStateSnapshot.GetOnBehalfOf(ac, dn);
            }
            if (dn != null && this.Agents.TheList.TryGetValue(dn.ID, out var a))
            {
                var call = a.UpdateConnection(op, ac);
                if (call != null)
                {
                    var qs2 = new QueueStat
                    {
                        Action = ActionType.Updated,
                        Id = this.Id,
                    };
                    qs2.Agents = new QueueAgents
                    {
                        Action = ActionType.Updated,
                    };
                    qs2.Agents.Items.Add(call);
                    return qs2;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for agents that already list the given call id, then re-reads each such agent's
        /// own and on-behalf connections for that call that belong to this queue. It returns the
        /// first delta produced, so at most one agent changes per call.
        /// </summary>
        internal QueueStat? VerifyAgentCalls(SOLLAVEX.Configuration.ActiveConnection ac)
        {
            var cid = ac.CallID;

            foreach (var u in Agents.TheList)
            {
                if (u.Value.ActiveCalls != null)
                {
                    if (u.Value.ActiveCalls.Items.Count > 0)
                    {
                        foreach (var c in u.Value.ActiveCalls.Items)
                        {
                            if (c.CallId == cid)
                            {
                                // Looks up the agent's DN in the object cache by its DN id; an
                                // agent whose DN is not cached is skipped.
                                var d = ObjectModel.GetCachedObject<SOLLAVEX.Configuration.DN, MyPhoneServer.DNObject>(MyPhoneServer.Entity<SOLLAVEX.Configuration.DN, MyPhoneServer.DNObject>.EntityType, u.Key);
                                if (d != null)
                                {
                                    var act1 = d.GetActiveConnections();
                                    var act2 = CallStorage.GetOnBehalfConnections(u.Key);
                                    // A connection belongs to this queue if its "qdn" equals the
                                    // queue number, or if the part of "requested-target-id" before
                                    // the first dot does; for example "800.5" gives "800".
                                    foreach (var a in act1.Concat(act2).Where(x => x.CallID == cid && (x["qdn"] == this.Number || x["requested-target-id"].Split('.')[0] == this.Number)))
                                    {
                                        var call = u.Value.UpdateConnection(Operation.Updated, a);
                                        if (call != null)
                                        {
                                            var qs2 = new QueueStat
                                            {
                                                Action = ActionType.Updated,
                                                Id = this.Id,
                                            };
                                            qs2.Agents = new QueueAgents
                                            {
                                                Action = ActionType.Updated,
                                            };
                                            qs2.Agents.Items.Add(call);
                                            return qs2;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Applies configuration changes to the stored state and returns the delta, or null. The
        /// out sets sort clients into those that need the full state, those to delete, and those
        /// that need only the delta, for managers and for agents.
        /// </summary>
        public QueueStat? Update(SOLLAVEX.Configuration.Queue queue, out HashSet<int> sendManagerFullUpdate, out HashSet<int> sendDelete, out HashSet<int> sendManagerUpdate, out HashSet<int> sendAgentFullUpdate, out HashSet<int> sendAgentUpdate)
        {
            // Lazy means a delta exists only once something has changed; IsValueCreated serves as
            // the "anything changed" flag.
            var qs = new Lazy<QueueStat>(() => new QueueStat { Id = this.Id, Action = ActionType.Updated });

            if (this.Name != queue.Name)
            {
                this.Name = queue.Name;
                qs.Value.Name = this.Name;
            }

            if (this.Number != queue.Number)
            {
                this.Number = queue.Number;
                qs.Value.Number = this.Number;
            }

            var qualast = new HashSet<int>(queue.QueueAgentsSet.Select(x => x.ID));
            var qmlast = new HashSet<int>(queue.QueueManagers.Select(x => x.ID));

            // The symmetric difference with the previous record ids is empty exactly when
            // membership did not change. Example: QAlast {1,2} and current {2,3} give {1,3}.
            qualast.SymmetricExceptWith(this.QAlast);
            qmlast.SymmetricExceptWith(this.QMlast);

            // No membership change leaves only a possible name or number change, so every
            // recipient set is empty.
            if (qualast.Count == 0 && qmlast.Count == 0)
            {
                sendManagerFullUpdate = new HashSet<int>();
                sendDelete = new HashSet<int>();
                sendManagerUpdate = new HashSet<int>();
                sendAgentFullUpdate = new HashSet<int>();
                sendAgentUpdate = new HashSet<int>();
                return qs.IsValueCreated ? qs.Value : null;
            }

            // Ids in both sets were removed and the rest were added; applying both makes QAlast
            // equal the current set. Example: {1,2} with the difference {1,3} becomes {2,3}.
            var qsc = qualast.Where(this.QAlast.Contains).ToArray();
            this.QAlast.ExceptWith(qsc);
            this.QAlast.UnionWith(qualast.Except(qsc));

            var qmc = qmlast.Where(this.QMlast.Contains).ToArray();
            this.QMlast.ExceptWith(qmc);
            this.QMlast.UnionWith(qmlast.Except(qmc));

            // Keyed by DN id; ToDictionary throws if two agent records point at the same DN.
            var newAgentSet = queue.QueueAgentsSet.ToDictionary(static x => x.DNRef.ID, static x => x);

            // managers
            var managers = new HashSet<int>(queue.QueueManagers.Select(x => x.DNRef.ID));

            // agents
            var agents = new HashSet<int>(newAgentSet.Keys);

            // These are now DN-level differences. Record changes that leave the same DNs in place
            // end at the second early exit.
            agents.SymmetricExceptWith(this.agentsIds);
            managers.SymmetricExceptWith(this.clientsIds);
            if (agents.Count == 0 && managers.Count == 0)
            {
                sendManagerFullUpdate = new HashSet<int>();
                sendDelete = new HashSet<int>();
                sendManagerUpdate = new HashSet<int>();
                sendAgentFullUpdate = new HashSet<int>();
                sendAgentUpdate = new HashSet<int>();
                return qs.IsValueCreated ? qs.Value : null;
            }

            {
                // The same apply-the-difference step, now on the DN id sets.
                var sc = agents.Where(this.agentsIds.Contains).ToArray();
                this.agentsIds.ExceptWith(sc);
                this.agentsIds.UnionWith(agents.Except(sc));
            }
            {
                var sc = managers.Where(this.clientsIds.Contains).ToArray();
                this.clientsIds.ExceptWith(sc);
                this.clientsIds.UnionWith(managers.Except(sc));
            }

            // After the sets are updated, only changed managers still in clientsIds, that is the
            // newly added ones, are in this set. Example: adding manager 20 gives the difference
            // {20}, which clientsIds now contains.
            var sendManagerFullUpdateLocal = sendManagerFullUpdate = new HashSet<int>(managers.Where(this.clientsIds.Contains)); // (add or remove manager) whole queue

            // Newly added agents that are not managers; a new agent who is also a manager is
            // covered by the manager view.
            var sendAgentFullUpdateLocal = sendAgentFullUpdate = new HashSet<int>(agents.Where(this.agentsIds.Contains).Where(x => !this.clientsIds.Contains(x))); // add agent
            sendAgentFullUpdate.UnionWith(managers.Where(x => !this.clientsIds.Contains(x)).Where(this.agentsIds.Contains)); // removed manager stays as agent

            // An id goes into the delete set only when it left a role and now holds neither role.
            // Example: DN 12 removed as agent but still a manager is not deleted.
            sendDelete = new HashSet<int>(
                 managers.Where(x => !this.clientsIds.Contains(x)).Union(agents.Where(x => !this.agentsIds.Contains(x))) // removed manager OR removed agent
                 .Where(x => !this.agentsIds.Contains(x) && !this.clientsIds.Contains(x))); // not found any more as agent or manager

            // Keeps justAgents in step so NotifyAll reaches the right plain agents.
            if (sendManagerFullUpdate.Count > 0 || sendDelete.Count > 0 || sendAgentFullUpdate.Count > 0)
            {
                // agents can't swap to full manager state, so delete from "simple agent updates"
                // (delete) client (queue update not needed)
                // (add) client (agent) will get queue update
                // (removed manager) client (already not agent, queue update not needed)
                this.justAgents.ExceptWith(sendManagerFullUpdate);
                this.justAgents.ExceptWith(sendDelete);
                // (add agent) ok, or (removed manager)
                this.justAgents.UnionWith(sendAgentFullUpdate);
            }

            // Agents in the difference that are not yet listed are new; each is added with its
            // stored statistics, and the result is the agent delta or null.
            var q1 = this.Agents.Upsert(agents.Where(x => !this.Agents.TheList.ContainsKey(x)).Select(x => new QueueAgent(newAgentSet[x], MyPhoneServer.ObjectModelCache.StatisticsStorage.GetAgentStat(newAgentSet[x]))).ToArray());
            // (in db) removed agent is normal client
            var q2 = this.Agents.Remove(agents.Where(x => !this.agentsIds.Contains(x)).ToArray());

            // Additions and removals are merged into one Agents list in the delta.
            if (q1 != null || q2 != null)
            {
                qs.Value.Agents = new QueueAgents { Action = ActionType.Updated };
                if (q1 != null)
                    qs.Value.Agents!.Items.AddRange(q1.Items);

                if (q2 != null)
                    qs.Value.Agents!.Items.AddRange(q2.Items);
            }

            // Recipients that already get a full update are left out of the delta sets, so no
            // client gets both.
            if (qs.IsValueCreated)
            {
                sendManagerUpdate = new HashSet<int>(this.clientsIds.Where(x => !sendManagerFullUpdateLocal.Contains(x)));
                sendAgentUpdate = new HashSet<int>(this.agentsIds.Where(x => !this.clientsIds.Contains(x)).Where(x => !sendAgentFullUpdateLocal.Contains(x)));

                return qs.Value;
            }


            // The full-update and delete sets computed above may be non-empty even though null is
            // returned here.
            sendManagerUpdate = new HashSet<int>();
            sendAgentUpdate = new HashSet<int>();
            return null;
        }

        /// <summary>
        /// With del, the stored statistics are replaced by an empty FullUpdate object, and that
        /// object is returned. Otherwise the new figures are compared with the stored state; since
        /// qstatus sets only Stat, only statistics are compared.
        /// </summary>
        public QueueStat? UpdateQueueStatistics(SOLLAVEX.Configuration.Statistics s, bool del)
        {
            if (this.Id == null)
                return null;

            var qstatus = new QueueStat();
            if (del)
            {
                qstatus.Id = this.Id;
                qstatus.Action = ActionType.Updated;
                qstatus.Stat = this.Stat = new QueueStatistics
                {
                    Action = ActionType.FullUpdate
                };
            }
            else
            {
                qstatus.Stat = new QueueStatistics(s);
                return SyncProps2(this, qstatus, this.Id.Value);
            }

            return qstatus;
        }

        /// <summary>
        /// A fresh agent is built from configuration without statistics and compared with the
        /// stored agent; a non-null result becomes a one-agent delta.
        /// </summary>
        internal QueueStat? UpdateQueueAgentInfo(SOLLAVEX.Configuration.QueueAgent agent)
        {
            // update agent full state
            QueueStat? agentAset = null;
            if (this.Agents.TheList.TryGetValue(agent.DN.ID, out var a))
            {
                var a1 = new QueueAgent(agent, null);

                var a2 = a1.CompareAndUpdate(a);

                if (a2 != null)
                {
                    agentAset = new QueueStat
                    {
                        Id = this.Id,
                        Action = ActionType.Updated,
                        Agents = new QueueAgents
                        {
                            Action = ActionType.Updated,
                        },
                    };
                    agentAset.Agents.Items.Add(a2);
                }
            }
            return agentAset;
        }

        /// <summary>
        /// Returns null without the full license, for an unknown agent, or when s is null, even if
        /// del is set.
        /// </summary>
        public QueueStat? UpdateQueueAgentStat(int id, SOLLAVEX.Configuration.Statistics? s, bool del)
        {
            if (!Common.License.AllFeaturesEnabled)
                return null;

            QueueStat? agentAset = null;
            if (s != null && this.Agents.TheList.TryGetValue(id, out var a))
            {
                QueueAgent? a2;
                if (del)
                {
                    a2 = new QueueAgent
                    {
                        Id = a.Id,
                        Action = ActionType.Updated,
                        Stat = new QueueAgentStat
                        {
                            Action = ActionType.FullUpdate,
                        }
                    };
                    // The stored agent and the delta share one empty statistics object, which
                    // resets the agent's figures.
                    a.Stat = a2.Stat;
                }
                else
                {
                    a2 = a.UpdateStat(s);
                }

                if (a2 != null)
                {
                    agentAset = new QueueStat
                    {
                        Id = this.Id,
                        Action = ActionType.Updated,
                        Agents = new QueueAgents
                        {
                            Action = ActionType.Updated,
                        }
                    };
                    agentAset.Agents.Items.Add(a2);
                }
            }

            return agentAset;
        }

        /// <summary>
        /// The waiting-call list is updated through the base class with the key "Queue.{Number}";
        /// only a non-null result is sent, as the WaitingCalls of a delta.
        /// </summary>
        public QueueStat? UpdateCall(Operation op, SOLLAVEX.Configuration.ActiveConnection ac)
        {
            if (this.Id == null)
                return null;

            var c2 = UpdateCalls(op, ac, this.WaitingCalls, this.Id.Value, $"Queue.{this.Number}");
            if (c2 == null)
                return null;

            return new QueueStat { Id = this.Id, Action = ActionType.Updated, WaitingCalls = c2 };
        }

        /// <summary>
        /// Brings the given full state up to this object's values and returns what differed.
        /// WaitingCalls is not copied into val, so waiting calls are not compared here.
        /// </summary>
        public QueueStat? CompareAndUpdate(QueueStat fullUpdate)
        {
            if (this.Id == null)
                return null;
            var val = new QueueStat { Stat = this.Stat, Agents = this.Agents, Name = this.Name, Number = this.Number, Available = this.Available };
            return SyncProps2(fullUpdate, val, this.Id.Value);
        }

        /// <summary>
        /// Core comparison: fullUpdate is changed to match every non-null member of val, and each
        /// change is also recorded in a lazy delta. A null member in val is skipped and never
        /// clears fullUpdate. Example: val.Name "Sales" against "Support" sets both fullUpdate.Name
        /// and the delta's Name to "Sales".
        /// </summary>
        internal static QueueStat? SyncProps2(QueueStat fullUpdate, QueueStat val, int id)
        {
            fullUpdate.Action = ActionType.FullUpdate;
            var qs = new Lazy<QueueStat>(() => new QueueStat { Action = ActionType.Updated, Id = id });

            if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
            {
                qs.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

            if (val.Name != null && !val.Name.Equals(fullUpdate.Name))
            {
                fullUpdate.Name = qs.Value.Name = val.Name;
            }

            if (val.Number != null && !val.Number.Equals(fullUpdate.Number))
            {
                fullUpdate.Number = qs.Value.Number = val.Number;
            }

            if (val.Agents != null)
            {
                // Nested parts get an empty FullUpdate container on the target first, so their own
                // CompareAndUpdate has something to compare against.
                if (fullUpdate.Agents == null)
                    fullUpdate.Agents = new QueueAgents { Action = ActionType.FullUpdate };

                var a = val.Agents.CompareAndUpdate(fullUpdate.Agents);
                if (a != null)
                    qs.Value.Agents = a;
            }

            if (val.Stat != null)
            {
                if (fullUpdate.Stat == null)
                    fullUpdate.Stat = new QueueStatistics { Action = ActionType.FullUpdate };

                var s = val.Stat.CompareAndUpdate(fullUpdate.Stat);
                if (s != null)
                    qs.Value.Stat = s;
            }

            if (val.WaitingCalls != null)
            {
                if (fullUpdate.WaitingCalls == null)
                    fullUpdate.WaitingCalls = new LocalConnections { Action = ActionType.FullUpdate };

                var v = val.WaitingCalls.CompareAndUpdate(fullUpdate.WaitingCalls);
                if (v != null)
                {
                    qs.Value.WaitingCalls = v;
                }
            }

            if (val.PollingCalls != null)
            {
                if (fullUpdate.PollingCalls == null)
                    fullUpdate.PollingCalls = new LocalConnections { Action = ActionType.FullUpdate };

                var v = val.PollingCalls.CompareAndUpdate(fullUpdate.PollingCalls);
                if (v != null)
                {
                    qs.Value.PollingCalls = v;
                }
            }

            if (val.CallBackCalls != null)
            {
                if (fullUpdate.CallBackCalls == null)
                    fullUpdate.CallBackCalls = new LocalConnections { Action = ActionType.FullUpdate };

                var v = val.CallBackCalls.CompareAndUpdate(fullUpdate.CallBackCalls);
                if (v != null)
                {
                    qs.Value.CallBackCalls = v;
                }
            }

            if (val.Available != null)
            {
                if (val.Available != null && !val.Available.Equals(fullUpdate.Available))
                {
                    qs.Value.Available = val.Available;
                    fullUpdate.Available = val.Available;
                }
            }

            // Null when every member matched, so callers can skip sending.
            return qs.IsValueCreated ? qs.Value : null;
        }

        /// <summary>
        /// Builds a text dump for logs; an exception from any item's ToString is caught, the text
        /// gathered so far is kept and "Failed to print" is added, so printing never throws.
        /// </summary>
        public override string ToString()
        {
            StringBuilder t = new StringBuilder();
            try
            {
                t.AppendLine($"Queue.{this.Id}: {this.Number ?? "???"}-{this.Action}");
                t.AppendLine($"WaitingCalls:");
                if (this.WaitingCalls != null)
                {
                    foreach (var ac in this.WaitingCalls.Items)
                    {
                        t.Append(ac.ToString());
                    }
                }
                if (this.Agents != null)
                {
                    t.AppendLine($"Agents - {this.Agents.Action}");
                    foreach (var ac in this.Agents.Items)
                    {
                        t.Append(ac.ToString());
                    }
                }
            }
            catch
            {
                t.AppendLine("Failed to print");
            }
            return t.ToString();
        }
    }
}
