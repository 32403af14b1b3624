/*
 * Keeps an in-memory QueueStat for every configured queue and turns configuration, statistics and
 * call events into notifications for the clients that manage or serve each queue. Reload rebuilds
 * the whole map and pushes a full snapshot to every connected client. The update methods each find
 * the affected QueueStat, ask it for a delta and broadcast that delta with NotifyAll, ignoring
 * queues that are not tracked. Most reads and writes take the lock on ClientManager.clientsHashes,
 * so that one lock guards both the client list and this queue map.
 */
using MyPhone.Notifications;
using System.Net.WebSockets;
using SOLLAVEX.Configuration;
using QueueAgent = SOLLAVEX.Configuration.QueueAgent;
using LoggerNet;
using Microsoft.Extensions.Logging;

namespace MyPhoneServer.Common
{
    public class QueuesUpdater
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.QueuesUpdater");

        /// <summary>
        /// Keyed by the queue's configuration ID; Reload swaps in a new dictionary rather than
        /// clearing this one.
        /// </summary>
        private Dictionary<int, QueueStat> queueStates = new Dictionary<int, QueueStat>();
        public string[] GetAllQueues(int clientId)
        {
            lock (ClientManager.clientsHashes)
            {
                // Returns queue numbers rather than IDs; ToArray runs the query while the lock is
                // still held.
                return queueStates.Where(x => x.Value.IsManager(clientId) || x.Value.IsAgent(clientId)).Select(x => x.Value.Number).ToArray();
            }
        }
        public string[] GetQueuesWhereIamManager(int clientId)
        {
            lock (ClientManager.clientsHashes)
            {
                return queueStates.Where(x => x.Value.IsManager(clientId)).Select(x => x.Value.Number).ToArray();
            }
        }

        public Queues GetFullQueueStat(int clientId)
        {
            // A client that belongs to no queue still gets a FullUpdate, just with no items.
            var ret = new Queues() { Action = ActionType.FullUpdate };
            foreach (var q in queueStates)
            {
                var qc = q.Value.GetFullState(clientId);
                // Queues for which GetFullState returns null are left out of this client's
                // snapshot.
                if (qc != null)
                {
                    ret.Items.Add(qc);
                }
            }
            return ret;
        }

        public QueueStat GetQueueStat(int id)
        {
            // Returns null for an untracked ID, so callers must check before use.
            if (!queueStates.TryGetValue(id, out var qc))
                return null;
            return qc;
        }

        public void Reload()
        {
            try
            {
                lock (ClientManager.clientsHashes)
                {
                    // Replaced before loading, so if loading throws part-way the map holds only the
                    // queues read so far.
                    queueStates = new Dictionary<int, QueueStat>();

                    using (var queues = PhoneSystem.Root.GetQueues().GetDisposer())
                    foreach (var q in queues)
                    {
                        var qc = new QueueStat(q);
                        queueStates[q.ID] = qc;
                        Log.LogInformation("Loaded queue {Value}", q.Number);
                    }
                }

                // Each client hash gets its own snapshot, serialized once and reused for every
                // connection filed under that key.
                lock (ClientManager.clientsHashes)
                {
                    foreach (var clientHash in ClientManager.clientsHashes)
                    {
                        var fullQueueStat = GetFullQueueStat(clientHash.Key);
                        var serialized = ClientManager.serializer.Serialize(fullQueueStat);
                        foreach (var client in clientHash.Value)
                        {
                            try
                            {
                                // A failing send is swallowed so one broken connection does not
                                // stop delivery to the rest.
                                client.SendNotification(fullQueueStat, serialized);
                            }
                            catch { }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Cannot reload queue statistics");
            }
            // Written even when the reload failed and the error was logged above.
            Log.LogInformation("QueueUpdater reloaded");
        }

        /// <summary>
        /// Three paths: an unknown queue is created and its full state broadcast (a Deleted event
        /// for it is ignored); a known queue being deleted sends a Deleted marker, is removed and
        /// chat monitoring is told; any other change is turned into a delta by QueueStat.Update.
        /// </summary>
        public void UpdateQueue(Operation op, Queue q)
        {
            lock (ClientManager.clientsHashes)
            {
                if (!queueStates.TryGetValue(q.ID, out var qc))
                {
                    if (op == Operation.Deleted)
                        return;
                    qc = new QueueStat(q);
                    queueStates[q.ID] = qc;
                    qc.NotifyAll(qc);
                }
                else 
                if (op == Operation.Deleted)
                {
                    // When Id has no value nothing happens, and the entry stays in the map.
                    if (qc.Id.HasValue)
                    {
                        qc.NotifyAll(new QueueStat() { Id = qc.Id, Action = ActionType.Deleted });
                        queueStates.Remove(qc.Id.Value);
                        QueueChatMonitoring.OnQueueDeleted(q.Number);
                        return;
                    }
                }
                else
                {
                    // TryGetValue succeeded on this path, so qc is not null; Update returns the
                    // delta and fills the five membership sets used below.
                    var notification = qc!.Update(q, out var tobeAdded, out var tobeDeleted, out var newManagers, out var newAgents, out var deletedAgents);

                    PrintMembers(tobeAdded, tobeDeleted, newManagers, newAgents, deletedAgents);

                    // Members dropped from the queue get a Deleted item for this queue so their
                    // clients remove it.
                    if (tobeDeleted.Count != 0)
                    {
                        var qq = new Queues() { Action = ActionType.Updated };
                        qq.Items.Add(new QueueStat { Action = ActionType.Deleted, Id = qc.Id });
                        ClientManager.NotifyClients(tobeDeleted, qq);
                    }

                    // When members joined, the delta and a full snapshot of the queue go out as
                    // two separate sends, the snapshot addressed through tobeAdded and newAgents.
                    if (tobeAdded.Count != 0 || newAgents.Count != 0)
                    {
                        // Notify all users about updates
                        QueueStat.NotifyAll(notification, newManagers, deletedAgents);

                        // Make a snapshot of the current state and send it to the new users
                        QueueStat.NotifyAll(qc, tobeAdded, newAgents);
                    }
                    else if (notification != null)
                    {
                        qc.NotifyAll(notification);
                    }

                    // Chat monitoring hears about the change only when managers were added.
                    if (newManagers.Count > 0)
                    {
                        QueueChatMonitoring.OnQueueChanged(q);
                    }
                }
            }
        }

        /// <summary>
        /// Formats a set as "(count)[a,b,c]"; a null set prints as "()[]".
        /// </summary>
        static void HashSetPrint(System.Text.StringBuilder sb, HashSet<int> set)
        {
            sb.Append($"({set?.Count})[{string.Join(",", set?.Select(x => $"{x}") ?? Array.Empty<string>())}]");
        }
        private static void PrintMembers(HashSet<int> newM, HashSet<int> deleted, HashSet<int> curM, HashSet<int> newA, HashSet<int> curA)
        {
            // Returns early so the string is built only when debug logging is on.
            if (!Log.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                return;

            var sb = new System.Text.StringBuilder();
            sb.Append("New Managers:");
            HashSetPrint(sb, newM);
            sb.AppendLine();
            sb.Append("Deleted Members:");
            HashSetPrint(sb, deleted);
            sb.AppendLine();
            sb.AppendLine();
            sb.Append("New Agents:");
            HashSetPrint(sb, newA);
            sb.AppendLine();
            sb.AppendLine();
            Log.LogDebug("{Message}", sb);
        }

        public void UpdateAgent(Extension agent)
        {
            // The query is lazy, so lookup, UpdateQueueAgentInfo and the sends in the loop below
            // run interleaved, one membership at a time; memberships of untracked queues are
            // dropped.
            var lst = agent.QueueMembership.Select(x =>
            {
                queueStates.TryGetValue(x.Queue.ID, out var q);
                return new KeyValuePair<QueueStat, QueueAgent>(q, x);
            }).Where(x => x.Key != null).Select(x =>
            {
                try
                {
                    return new KeyValuePair<QueueStat, QueueStat>(x.Key, x.Key.UpdateQueueAgentInfo(x.Value));
                }
                catch(Exception e)
                {
                    Log.LogError("Cannot update queue membership");
                    Log.LogException(e, nameof(UpdateAgent));
                }
                // A default pair has a null Value, so a membership whose update threw is filtered
                // out by the next Where.
                return default;
            }).Where(x => x.Value != null);
            foreach (var xx in lst)
            {
                try
                {
                    xx.Key.NotifyAll(xx.Value);
                }
                catch (Exception e)
                {
                    Log.LogError("Failed to send notification");
                    Log.LogException(e, nameof(UpdateAgent));
                }
            }
        }

        public void UpdateQueueStat(Operation op, Statistics s)
        {
            // Queue statistics are processed only when the licence enables all features.
            if (!License.AllFeaturesEnabled)
                return;
            var names = s.GetName().Split('.');
            // Only names shaped like T0.Q<dn> or T0.Q<dn>.A<dn> pass; for example, "T0.Q800.A100"
            // splits into three parts, so queue DN "800" and agent DN "100".
            if ((names.Length < 2) || (names.Length > 3) || (names[0] != "T0") || !names[1].StartsWith('Q')
                || ((names.Length == 3) && !names[2].StartsWith('A')))
                return;
            var dnstr = names[1]; 
            // Substring drops the leading 'Q' to get the queue DN number.
            ObjectModel.InvokeOnDNType<Queue>(dnstr.Substring(1, dnstr.Length - 1), q =>
            {
                if (q == null)
                    return;
                lock (ClientManager.clientsHashes)
                {
                    try
                    {
                        if (queueStates.TryGetValue(q.ID, out var qs))
                        {
                            QueueStat res = default;
                            switch (names.Length)
                            {
                                case 2:
                                    // A two-part name carries statistics for the whole queue; the
                                    // flag tells QueueStat whether the statistic was deleted.
                                    res = qs.UpdateQueueStatistics(s, op == Operation.Deleted);
                                    break;
                                case 3:
                                    // A three-part name carries one agent's statistics, with the
                                    // leading 'A' stripped to get the agent DN.
                                    var dnstr = names[2];
                                    ObjectModel.InvokeOnDNType<DN>(dnstr.Substring(1, dnstr.Length - 1), dn =>
                                    {
                                        if (dn != null)
                                            res = qs.UpdateQueueAgentStat(dn.ID, s, op == Operation.Deleted);
                                    });
                                    break;
                            }
                            // A null result means nothing changed, so nothing is sent.
                            if (res != null)
                            {
                                qs.NotifyAll(res);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e, "Cannot update queue statistics");
                    }
                }
            });
        }

        internal void UpdateCall(Operation op, ActiveConnection ac)
        {
            // The queue DN comes from the "qdn" attribute, or else from the part of
            // "requested-target-id" before its first dot, so "800.5" gives "800".
            var strqDN = ac["qdn"];
            if (string.IsNullOrEmpty(strqDN))
            {
                strqDN = ac["requested-target-id"]?.Split('.')[0];
            }

            // With no queue DN, the only case handled is a deleted connection whose own DN is a
            // tracked queue.
            if (string.IsNullOrEmpty(strqDN))
            {
                var dn = ac.DN;
                if (dn is Queue && op == Operation.Deleted && queueStates.TryGetValue(dn.ID, out var qs))
                {
                    var notification = qs.VerifyAgentCalls(ac);
                    if (notification != null)
                        qs.NotifyAll(notification);
                }
            }
            else
            {
                ObjectModel.InvokeOnDNType<Queue>(strqDN, qDN =>
                {
                    if (qDN != null && queueStates.TryGetValue(qDN.ID, out var qs))
                    {
                        var notification = qs.UpdateAgentCall(op, ac);
                        if (notification != null)
                        {
                            qs.NotifyAll(notification);
                        }

                        // After a deletion, agent calls are checked again, which may produce a
                        // second notification.
                        if (op == Operation.Deleted)
                        {
                            notification = qs.VerifyAgentCalls(ac);
                            if (notification != null)
                                qs.NotifyAll(notification);                            
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Updates the calls waiting in a known queue; failures and missing queues are logged
        /// rather than thrown.
        /// </summary>
        internal void UpdateCall(Queue queue, Operation op, ActiveConnection ac)
        {
            if (queueStates.TryGetValue(queue.ID, out var qs))
            {
                try
                {
                    var notification = qs.UpdateCall(op, ac);
                    if (notification != null)
                    {
                        qs.NotifyAll(notification);
                    }
                    else
                    {
                        Log.LogDebug("Queue {Number}. No updates of waiting calls", queue.Number);
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Queue {Number}. Failed to update calls", queue.Number);
                }
            }
            else
            {
                Log.LogWarning("Queue {Number}. Failed to update calls. The queue is not in the list", queue.Number);
            }
        }

        /// <summary>
        /// Like GetQueuesWhereIamManager, but takes a DN id and returns the array as an enumerable.
        /// </summary>
        internal IEnumerable<string> GetMyQueues(int dnid)
        {
            lock (ClientManager.clientsHashes)
            {
                return queueStates.Values.Where(x => x.IsManager(dnid)).Select(x => x.Number).ToArray();
            }
        }

        /// <summary>
        /// False when the queue is not tracked.
        /// </summary>
        internal bool IsManagerOf(Queue q, int DNHash)
        {
            lock (ClientManager.clientsHashes)
            {
                if (queueStates.TryGetValue(q.ID, out var qs))
                {
                    return qs.IsManager(DNHash);
                }
                return false;
            }
        }

        /// <summary>
        /// Grants access to managers and agents alike; false for an untracked queue.
        /// </summary>
        internal bool HasAccess(Queue q, int DNHash)
        {
            lock (ClientManager.clientsHashes)
            {
                if (queueStates.TryGetValue(q.ID, out var qs))
                {
                    return qs.IsManager(DNHash) || qs.IsAgent(DNHash);
                }
                return false;
            }
        }
    }
}
