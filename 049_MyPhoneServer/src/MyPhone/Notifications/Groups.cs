/*
 * Keeps connected extension clients in step with group state: member registration, busy and
 * ringing flags, per-member calls, and the IVR and parking lists each group exposes. Configuration
 * and call events enter through Reset, the two Updated overloads, UpdateCallInformation,
 * UpdateRegistrationStatus and VerifyDistribution, which are serialized by lock(this). Each one
 * works out the affected receivers and pushes small Updated messages. Full-state requests go
 * through QueueFullState into a set guarded by fullDataSync, and a single long-running worker
 * started by Reset drains that set in batches under the same lock. The same type is also the
 * Groups wire message, and Merge and CompareAndUpdate apply received updates to a held copy.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Logging;
using MyPhoneServer;
using MyPhoneServer.Common;
using LoggerNet;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Diagnostics;
using ProtoBuf;
using ProtoBuf.Meta;
using SOLLAVEX.Configuration;
using System.Collections.Concurrent;
namespace MyPhone.Notifications
{
    /// <summary>
    /// One class is both the server-side distributor and the Groups protobuf message. protobuf-net
    /// serializes only the ProtoMember properties at the end, so the private fields holding
    /// distribution state never go on the wire.
    /// </summary>
    [ProtoContract(Name = @"Groups")]
    public class Groups : ExtensibleExtListBase<Groups, Group>, IExtensibleExtList<Group>, IExtensibleExt, IExtensible
    {
        /// <summary>
        /// Cached call state per extension, keyed by DN ID. GetCallsFullState fills it lazily,
        /// UpdateCallInformation applies deltas to it, Reset clears it, and an extension that is
        /// added or deleted loses its entry. Extensions without an entry get no call deltas.
        /// </summary>
        private readonly Dictionary<int, GroupMember> _AllExtensionCalls = new Dictionary<int, GroupMember>();
        /// <summary>
        /// Union of client hashes that receive IVR information through any group. Reset,
        /// VerifyDistribution and AdjustDistributionOfSystemExtensions keep it in sync, and the
        /// full-state worker uses it to decide who gets a non-empty IVR list.
        /// </summary>
        private readonly HashSet<int> allIVRReceivers = new HashSet<int>();
        /// <summary>
        /// Same role as allIVRReceivers, for parking receivers.
        /// </summary>
        private readonly HashSet<int> allParkingReceivers = new HashSet<int>();
        /// <summary>
        /// Groups keyed by configuration group ID. Reset replaces the whole dictionary, while
        /// Updated(Operation, Group) adds and removes single entries.
        /// </summary>
        private Dictionary<int, Group> groups = new Dictionary<int, Group>();
        /// <summary>
        /// Holds parking state and builds both per-call deltas and full lists for a chosen set of
        /// parking IDs.
        /// </summary>
        private readonly ParkingUpdater allParkings = new ();
        /// <summary>
        /// IVR counterpart of allParkings.
        /// </summary>
        private readonly IVRUpdater allIVRs = new ();

        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.Groups");

        /// <summary>
        /// One queued full-state request. Equality and hash use only the client, so a second
        /// request from the same client is a duplicate in the HashSet. HashSet.Add does not replace
        /// the stored item, so the earlier RequestedAt is kept and the reported latency counts from
        /// the first request.
        /// </summary>
        private class FullUpdateData
        {
            public FullUpdateData(IClient client, DateTime requestedAt)
            {
                Client = client;
                RequestedAt = requestedAt;
            }

            public IClient Client { get; }
            public DateTime RequestedAt { get; }

            public override bool Equals(object obj) => Client.Equals((obj as FullUpdateData)?.Client);

            public override int GetHashCode() => Client.GetHashCode();
        }

        /// <summary>
        /// Builds the connection list for a member, leaving out calls that are ringing and carry a
        /// non-empty requested-target-id on their active connection. A connection is kept if it has
        /// no Id, if no active connection is found, if the attribute is empty, or if it is not
        /// ringing.
        /// </summary>
        private static LocalConnections MemberCalls(DN dn)
        {
            var all = new LocalConnections(ClientManager.GetLocalConnections(dn));
            var queuecalls = all.Items.Where(x => string.IsNullOrEmpty(x.Id.HasValue ? CallStorage.GetActiveConnection(x.Id.Value)?["requested-target-id"] : null) ||
                                                  x.State != LocalConnectionState.Ringing
            ).ToList();

            // The lists are rewritten only when the filter dropped something. Otherwise the object
            // built from ClientManager is returned untouched.
            if (queuecalls.Count() != all.Items.Count)
            {
                Log.LogDebug("Queue calls are removed from {Number}", dn.Number);
                all.Items.Clear();
                all.Items.AddRange(queuecalls);
                // TheList is the Id-keyed lookup beside Items, so it is rebuilt from whatever
                // Items now holds. Connections without an Id stay out of the lookup.
                all.TheList.Clear();
                foreach (var call in all.Items)
                {
                    if (call.Id.HasValue)
                        all.TheList.Add(call.Id.Value, call);
                }
            }

            return all;
        }

        /// <summary>
        /// Wraps zero or more groups in a Groups message flagged as local, allowed and connected.
        /// Every outgoing Groups message in this class goes through here, except the one Reset
        /// sends.
        /// </summary>
        internal static Groups MakeUpdate(ActionType action, 
            params IEnumerable<Group> grps)
        {
            Groups internalCalls = new Groups
            {
                Action          = action,
                FromLocalPbx    = true,
                IsAllowed       = true,
                IsConnected     = true
            };

            internalCalls.Items.AddRange(grps);

            return internalCalls;
        }

        /// <summary>
        /// Rebuilds everything from configuration. First every client gets an empty FullUpdate,
        /// then the group dictionary, call cache and receiver sets are recreated and the updaters
        /// reload. Last, every extension client is queued for full state, so fresh data follows the
        /// empty list.
        /// </summary>
        public void Reset(IEnumerable<SOLLAVEX.Configuration.Group> grps)
        {
            ClientManager.NotifyAll(new Groups
            {
                Action          = ActionType.FullUpdate,
                FromLocalPbx    = true,
                IsAllowed       = true,
                IsConnected     = true
            }); // Make reset all clients

            lock (this)
            {
                // Each Group is built with a back reference to this distributor.
                groups = grps.ToDictionary(x => x.ID, x => new Group(x, this));

                _AllExtensionCalls.Clear();
                allIVRReceivers.Clear();
                allParkingReceivers.Clear();

                // The global receiver sets start as the plain union of the per-group sets. Later
                // changes adjust them incrementally.
                foreach (var group in groups.Values)
                {
                    allIVRReceivers.UnionWith(group.IvrReceivers);
                    allParkingReceivers.UnionWith(group.ParkingReceivers);
                }

                allParkings.Reload();
                allIVRs.Reload();

                // The ??= assignment means repeated Reset calls start the background sender only once.
                // LongRunning gives it its own thread, because SendFullStateImpl never returns.
                myfullupdate ??= Task.Factory.StartNew (SendFullStateImpl, TaskCreationOptions.LongRunning);
            }

            // Only extension sessions are queued. Other client types get only the empty reset sent
            // above.
            foreach (var client in ClientManager.FindClients(x=> x.Session?.ClientType == ClientTypes.Extension))
                QueueFullState (client);
        }

        /// <summary>
        /// The full-state worker task. It stays null until the first Reset.
        /// </summary>
        Task? myfullupdate = null;

        /// <summary>
        /// Only Extension DNs take part in per-group global distribution checks. Every group
        /// examines the change. Other DN types, and null, are only traced.
        /// </summary>
        private void VerifyGlobalDistribution(Operation op, DN? dn)
        {
            if (dn is Extension)
            {
                foreach (var item in groups)
                    item.Value.VerifyGlobalDistribution(op, dn);
            }
            else
                Log.LogTrace("DN.{Id}.{Number} is not a subject for global presence distribution", dn?.ID, dn?.Number);
        }

        /// <summary>
        /// Routes a call event by DN type. Extensions get member call deltas plus busy and ringing
        /// flags, while IVRs and parking slots get call deltas sent to the receivers of every group
        /// listing them.
        /// </summary>
        internal void UpdateCallInformation(DN? dn, Operation op, ActiveConnection? ac)
        {
            // The same lock is held by the full-state worker while it sends, so call deltas never
            // interleave with a batch of full states.
            lock (this)
            {
                if (dn is Extension ext)
                {
                    // Call deltas exist only for extensions whose calls were already cached by
                    // GetCallsFullState. Until some client has requested full state, there is no
                    // baseline to update.
                    if (_AllExtensionCalls.TryGetValue(dn.ID, out var currentState))
                    {
                        var current = currentState.UpdateCalls(op, ac);
                        if (current != null)
                        {
                            foreach (var item in groups.Where(x => x.Value.CallsShown.Contains(dn.ID)))
                            {
                                // A skeleton group with only Id and an Updated member list.
                                // Receivers merge the single changed member instead of replacing
                                // the group.
                                var fakegrp = new Group 
                                { 
                                    Action = ActionType.Updated, 
                                    Id = item.Value.Id,
                                    Members = new GroupMembers
                                    {
                                        Action = ActionType.Updated
                                    }
                                };

                                Group.MakeUpdate(fakegrp, current); // Make update
                                // The message goes to CallsReceivers, not Receivers, so only
                                // clients allowed to see this group's calls get it.
                                ClientManager.NotifyClients(item.Value.CallsReceivers, MakeUpdate(ActionType.Updated, fakegrp), null);
                            }
                        }
                    }

                    // This runs for every extension event, cached or not, so busy and ringing
                    // flags follow calls even when call details are not tracked.
                    UpdateCallRelatedStatus(ext);
                }
                else if (dn is IVR ivrdn)
                {
                    var update = allIVRs.GetCallsUpdate(ivrdn, op, ac);
                    if (update != null)
                    {
                        // One HashSet is used across all groups, so a client that receives the IVR
                        // through several groups is notified once.
                        var receivers = new HashSet<int>();
                        
                        foreach(var item in groups.Where(x=> x.Value.IVRs.Contains (ivrdn.ID)).Select (x=>x.Value.IvrReceivers))
                            receivers.UnionWith(item);

                        ClientManager.NotifyClients(receivers, update, null);
                    }
                }
                else if (dn is ParkExtension parkdn)
                {
                    var update = allParkings.GetCallsUpdate(parkdn, op, ac);
                    if (update != null)
                    {
                        var receivers = new HashSet<int>();

                        foreach (var item in groups.Where(x => x.Value.Parkings.Contains(parkdn.ID))
                                                   .Select(x => x.Value.ParkingReceivers))
                            receivers.UnionWith(item);

                        ClientManager.NotifyClients(receivers, update, null);
                    }
                }
            }
        }

        /// <summary>
        /// Shared handling of an IVR or parking DN change. The two selectors pick, for a group, the
        /// entity IDs it distributes and the client hashes that receive them. The updater decides
        /// whether anything visible changed, and a null update sends nothing.
        /// </summary>
        internal void UpdateSystemExtension<TExtensionType, TMessageTypeRoot, TMessageTypeItem>(Operation op,
                                                                                               TExtensionType? dn,
                                                                                               CallUpdater<TExtensionType, TMessageTypeRoot, TMessageTypeItem> updater,
                                                                                               Func<Group, HashSet<int>> DistributedByGroupSelector,
                                                                                               Func<Group, HashSet<int>> DistributedToByGroupSelector)
                                                                                    where TExtensionType : DN
                                                                                    where TMessageTypeRoot : class, ICallUpdaterMessage<TExtensionType, TMessageTypeItem>, IExtensible
                                                                                    where TMessageTypeItem : class, ICallUpdaterItem<TExtensionType, TMessageTypeItem>, IExtensible, IExtensibleExt
        {
            var update = updater.GetEntityUpdate(op, dn);
            if (update != null)
            {
                // Recipients are computed before the ID is removed from the groups' sets.
                // Reversing the order would leave no group pointing at the deleted entity, and
                // nobody would be told.
                if (op == Operation.Deleted)
                {
                    var groupsToUpdate = groups.Where(x => DistributedByGroupSelector(x.Value).Contains(dn!.ID)).Select(x=>x.Value).ToArray();

                    ClientManager.NotifyClients(groupsToUpdate.SelectMany(x=> DistributedToByGroupSelector(x)).Distinct(), update);

                    foreach (var item in groupsToUpdate)
                        DistributedByGroupSelector(item).Remove(dn!.ID);
                }
                else
                {
                    // A single FullUpdate item for a DN with no group membership means a
                    // standalone entity, which every group distributes. For example, a new parking
                    // slot outside any group gets its ID added to all groups' Parkings, and all
                    // parking receivers are notified.
                    if (update.Items.Count == 1 &&
                        update.Items[0].Action == ActionType.FullUpdate &&
                        dn!.GroupMembership.Length == 0) // It's Standalone extension
                        foreach (var item in groups)
                            DistributedByGroupSelector(item.Value).Add(dn!.ID);

                    // Distinct removes duplicates when a client receives the entity through more
                    // than one group.
                    ClientManager.NotifyClients(groups.Where(x => DistributedByGroupSelector(x.Value).Contains(dn!.ID))
                                                      .SelectMany(x => DistributedToByGroupSelector(x.Value)).Distinct(), 
                                                      update);
                }
            }
        }

        /// <summary>
        /// Entry point for DN configuration changes. Extensions refresh the visible member data in
        /// each group that shows them. IVR and parking DNs go through UpdateSystemExtension with
        /// the matching sets.
        /// </summary>
        internal void Updated(Operation op, DN? dn)
        {
            lock (this)
            {
                VerifyGlobalDistribution(op, dn);

                if (dn is Extension ext)
                {
                    if (op == Operation.Updated)
                    {
                        // One message object is reused. Each group is added, sent to that group's
                        // Receivers, and then cleared, so every recipient sees exactly one group
                        // per message.
                        var groupUpdate = MakeUpdate(ActionType.Updated);
                        // OfType drops groups whose GetUpdate returned null, so only groups with
                        // something to send are notified.
                        foreach (var group in groups.Where(x => x.Value.Shown.Contains(dn.ID)).Select(x => x.Value.GetUpdate(dn)).OfType<Group>().Where(x=>x!= null))
                        {
                            groupUpdate.Items.Add(group);
                            ClientManager.NotifyClients(groups[group.Id!.Value].Receivers, groupUpdate);
                            groupUpdate.Items.Clear();
                        }
                    }
                    else
                        _AllExtensionCalls.Remove(dn.ID);
                }
                else if (dn is IVR ivrdn)
                    UpdateSystemExtension(op, ivrdn, allIVRs, x=>x.IVRs, x=>x.IvrReceivers);
                else if (dn is ParkExtension parkdn)
                    UpdateSystemExtension(op, parkdn, allParkings, x=>x.Parkings, x=>x.ParkingReceivers);
            }
        }

        /// <summary>
        /// Reconciles who sees which IVRs or parking slots after group groupID changed. The changed
        /// parameter holds client hashes whose receiver role in this group changed. entitySetChange
        /// holds entity IDs whose ownership by the group changed. The group may already be gone
        /// from the dictionary, so the selectors passed in return empty sets for null. The message
        /// factories keep this method the same for both entity kinds.
        /// </summary>
        private void AdjustDistributionOfSystemExtensions<T>(string entity,
                                                             int groupID, 
                                                             HashSet<int> allreceivers,
                                                             HashSet<int>changed, 
                                                             Func<Group, HashSet<int>> activeReceivers,
                                                             Func<T> groupFullState, 
                                                             Func<T> stopDistributeMessage, 
                                                             HashSet<int> entitySetChange,
                                                             Func<Group, HashSet<int>> distributedEntities,
                                                             Func<Group, HashSet<int>> ownedEntities,
                                                             Func<IEnumerable<int>, T> removeEntitiesMessage,
                                                             Func<IEnumerable<int>, T> addedEntitiesMessage) where T:IExtensible
        {
            // A failed lookup leaves group null, which happens for a deleted group. Every selector
            // call below then sees an empty set.
            groups.TryGetValue(groupID, out Group? group);

            if (changed.Count != 0)
            {
                // Only clients present in clientsHashes, meaning online, can be sent full or
                // partial state.
                var clienttargets = new HashSet<int>(changed.Where(ClientManager.clientsHashes.ContainsKey));
                // A client is revoked only when no group at all still lists it as a receiver,
                // whether or not it is online.
                var revoke = changed.Where(x => !groups.Any(y => activeReceivers(y.Value).Contains(x))).ToArray();

                allreceivers.ExceptWith(revoke);

                if (revoke.Length != 0 && Log.IsEnabled(LogLevel.Trace))
                    Log.LogTrace("Revoke {Entity} information from [{Data}]", entity, string.Join(',', revoke));

                // The stop message is an empty FullUpdate list, which replaces everything the
                // client held for this entity kind.
                ClientManager.NotifyClients(revoke, stopDistributeMessage());

                clienttargets.ExceptWith(revoke);

                if (clienttargets.Any())
                {
                    allreceivers.UnionWith(clienttargets);

                    // Online clients that are now receivers of this group get the group's full
                    // entity list. The ones that are left changed role here but still receive
                    // through other groups.
                    var fulls = clienttargets.Intersect(activeReceivers(group)).ToArray();

                    if (Log.IsEnabled(LogLevel.Trace))
                    {
                        var data = string.Join(',', fulls);
                        Log.LogTrace("Sending full {Entity} information for '{Name}'.{Id} to new clients[{Data}]", entity, group?.Name ?? null, group?.Id, data);
                    }

                    ClientManager.NotifyClients(fulls, groupFullState());

                    clienttargets.ExceptWith(fulls);
                }

                // These remaining clients lost this group's entities but still receive other
                // groups. Only entities that none of their remaining groups distribute are
                // removed. For example, client 7 leaves group A, which distributes {1,2}, but
                // still receives group B, which distributes {2,3}, so it is sent a removal for {1}
                // only.
                if (clienttargets.Any())
                {
                    // Remove extensions from old group
                    foreach (var client in clienttargets.ToDictionary(x => x, y => groups.Where(z => activeReceivers(z.Value).Contains(y))
                                                                                          .SelectMany(z => distributedEntities(z.Value)).ToHashSet()))
                    {
                        var revokeFromGroups = distributedEntities(group).ToHashSet();

                        revokeFromGroups.ExceptWith(client.Value);
                        if (revokeFromGroups.Any())
                        {
                            if (Log.IsEnabled(LogLevel.Trace))
                            {
                                var data = string.Join(",", revokeFromGroups);
                                Log.LogTrace("Revoke {Entity}s[{Data}] from client.{Id}", entity, data, client.Key);
                            }

                            ClientManager.NotifyClient(client.Key, removeEntitiesMessage(revokeFromGroups), null);
                        }
                    }
                }
            }

            // The second half handles entities that joined or left the group.
            if (entitySetChange.Any())
            {
                // Entities that are in the changed set and are now owned by the group count as
                // added.
                var addedEntities = entitySetChange.Intersect(ownedEntities(group)).ToHashSet();

                if (addedEntities.Any())
                {
                    if (Log.IsEnabled(LogLevel.Trace))
                    {
                        var data = string.Join(", ", addedEntities);
                        Log.LogTrace("{Entity}s[{Data}] added to the group '{Name}'.{Id}", entity, data, group?.Name ?? null, group?.Id);
                    }

                    ClientManager.NotifyClients(activeReceivers(group), addedEntitiesMessage(addedEntities));

                    // An added entity may have been distributed to every group as standalone. Each
                    // group that the entity is not a member of drops it from its distributed set.
                    // Remove returns true only where the entity was present, so only those groups'
                    // receivers are considered.
                    foreach (var entityToAdd in SOLLAVEX.Configuration.PhoneSystem.Root.GetOnly<SOLLAVEX.Configuration.DN>(addedEntities.ToArray())
                                ?.ToDictionary(x => x.ID, x => x.GroupMembership.Select(y => y.Group.ID).ToHashSet()))
                    {
                        // The Remove call inside Where is a side effect. It runs when the query is
                        // enumerated by ToArray below.
                        var activeclients = groups.Where(x => !entityToAdd.Value.Contains(x.Key) && 
                                                               distributedEntities(x.Value).Remove(entityToAdd.Key))
                                                               .SelectMany(x => activeReceivers(x.Value));

                        // Receivers of this group are excluded, because they keep the entity
                        // through this group.
                        var a = activeclients.Except(activeReceivers(group)).ToArray();
                        if (a.Any())
                        {
                            if (Log.IsEnabled(LogLevel.Trace))
                            {
                                var data = string.Join(",", a);
                                Log.LogTrace("{Entity}.{Key} information was revoked from groups [{Data}]", entity, entityToAdd.Key, data);
                            }

                            ClientManager.NotifyClients(a, removeEntitiesMessage(new[] { entityToAdd.Key }));
                        }
                    }
                }

                // Entities in the changed set that the group no longer owns count as removed.
                var removedEntities = entitySetChange.Except(ownedEntities(group)).ToHashSet();

                if (removedEntities.Any())
                {
                    if (Log.IsEnabled(LogLevel.Trace))
                    {
                        var data = string.Join(", ", removedEntities);
                        Log.LogTrace("{Entity}s[{Data}] removed from group '{Name}'.{Id}", entity, data, group?.Name ?? null, group?.Id);
                    }

                    // For each receiver of this group, the entities distributed by all groups it
                    // still receives from are collected. Only removed entities outside that union
                    // are revoked.
                    foreach (var clientGroups in activeReceivers(group).ToDictionary(x => x, x => groups.Where(y => activeReceivers(y.Value).Contains(x))
                                                                                                    .SelectMany(y => distributedEntities(y.Value)).ToHashSet()))
                    {
                        var grps = removedEntities.ToHashSet();  // Make a copy of removedIVRs

                        grps.ExceptWith(clientGroups.Value); // Remove all common groupID
                        if (grps.Any())
                        {
                            if (Log.IsEnabled(LogLevel.Trace))
                            {
                                var data = string.Join(",", grps);
                                Log.LogTrace("{Entity}s[{Data}] removed from Client.{Value}", entity, data, clientGroups.Key);
                            }

                            ClientManager.NotifyClient(clientGroups.Key, removeEntitiesMessage(grps), null); // Notify clients that IVR isn't available anymore
                        }
                    }

                    // An entity left with no group membership becomes standalone and is added to
                    // every group's distributed set. Add returns true only where it was new, so
                    // receivers that already had it are not messaged again. Clients revoked just
                    // above receive it again here.
                    foreach (var entityNoLongerInTheList in PhoneSystem.Root.GetOnly<DN>(removedEntities.ToArray())
                                                                      ?.Where(x => x.GroupMembership.Length == 0) //IVR no longer is a part of other group
                                                                      .Select(x=>x.ID))
                    {
                        // An add message for the single entity, built by the ADD factory.
                        var removeIVRs = addedEntitiesMessage(new[] { entityNoLongerInTheList });

                        var activeclients = groups.Where (x=>distributedEntities(x.Value).Add (entityNoLongerInTheList))
                                                        .SelectMany(x => activeReceivers(x.Value));

                        var a = activeclients.ToArray();
                        if (a.Any())
                        {
                            if (Log.IsEnabled(LogLevel.Trace))
                            {
                                var data = string.Join(",", a);
                                Log.LogTrace("{Entity}.{Id} information was added to groups [{Data}]", entity, entityNoLongerInTheList, data);
                            }

                            ClientManager.NotifyClients(a, removeIVRs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a configuration change of one group. An existing group reports which receivers
        /// and entities changed. A new group treats all its receivers and entities as changed.
        /// Either way the IVR and parking visibility is reconciled under lock.
        /// </summary>
        internal void Updated(Operation op, SOLLAVEX.Configuration.Group grp)
        {
            lock (this)
            {
                if (groups.TryGetValue(grp.ID, out Group? thegroup))
                {
                    // The out sets hold the changed receiver hashes and changed entity IDs for
                    // IVRs and parkings, which become the changed and entitySetChange arguments
                    // below.
                    thegroup.DistributeUpdate(op, grp, out var changedIVRs,
                                                       out var changedParkings,
                                                       out var AllIVRs,
                                                       out var AllParkings);

                    if (op == Operation.Deleted)
                        groups.Remove(grp.ID); // If group is gone, we don't need it anymore

                    //  ========
                    //  IVR

                    if (changedIVRs.Count != 0 || AllIVRs.Count != 0)
                    {
                        AdjustDistributionOfSystemExtensions("IVR", grp.ID, 
                                    allIVRReceivers, 
                                    changedIVRs, 
                                    x => x?.IvrReceivers ?? new HashSet<int>(), 
                                    () => // Provide group update
                                    {
                                        // The lambda captures thegroup rather than looking it up,
                                        // so it still works after a deleted group has left the
                                        // dictionary.
                                        return allIVRs.GetFullState (thegroup.IVRs, ActionType.Updated);
                                    },
                                    () => new IVRs { Action = ActionType.FullUpdate }, // Stop distribution command
                                    AllIVRs, 
                                    x => x?.IVRs ?? new HashSet<int>(), 
                                    x => x?.OwnedIVRs ?? new HashSet<int>(),
                                    x => // Provide IVRs REMOVE message
                                    {
                                        // Each ID becomes an item with Action Deleted inside an
                                        // Updated list, so the client drops just those entries.
                                        IVRs IVRsMessage = new IVRs { Action = ActionType.Updated };
                                        IVRsMessage.Items.AddRange(x.Select(y => new IVRInfo { Action = ActionType.Deleted, Id = y }));
                                        return IVRsMessage;
                                    },
                                    x => // Provide IVRs ADD message
                                    {
                                        return allIVRs.GetFullState (x, ActionType.Updated);
                                    });
                            }

                    //  ========
                    //  Parking 

                    if (changedParkings.Count != 0 || AllParkings.Count != 0)
                    {
                        AdjustDistributionOfSystemExtensions("Parking", grp.ID, 
                                    allParkingReceivers, 
                                    changedParkings, 
                                    x => x?.ParkingReceivers ?? new HashSet<int>(), 
                                    () => // Provide group update
                                    {
                                        return allParkings.GetFullState (thegroup.Parkings, ActionType.Updated);
                                    },
                                    () => new Parkings { Action = ActionType.FullUpdate }, // Stop distribution command
                                    AllParkings, 
                                    x => x?.Parkings ?? new HashSet<int>(), 
                                    x => x?.OwnedParkings ?? new HashSet<int>(),
                                    x => // Provide Parkings REMOVE message
                                    {
                                        Parkings ParkingMessage = new Parkings { Action = ActionType.Updated };
                                        ParkingMessage.Items.AddRange(x.Select(y => new ParkingInfo { Action = ActionType.Deleted, Id = y }));
                                        return ParkingMessage;
                                    },
                                    x => // Provide Parkings ADD message
                                    {
                                        return allParkings.GetFullState(x, ActionType.Updated);
                                    });
                    }

                    //  ========
                }
                else if (op != Operation.Deleted) // New group
                {
                    // The group is stored before reconciliation, so the checks over all groups
                    // already count it as a source for its receivers and entities.
                    thegroup = (groups[grp.ID] = new Group(grp, this));

                    AdjustDistributionOfSystemExtensions("IVR", grp.ID,
                                allIVRReceivers,
                                thegroup.IvrReceivers,
                                x => x?.IvrReceivers ?? new HashSet<int>(),
                                () => // Provide group update
                                {
                                    return allIVRs.GetFullState(thegroup.IVRs, ActionType.Updated);
                                },
                                () => new IVRs { Action = ActionType.FullUpdate }, // Stop distribution command
                                thegroup.IVRs,
                                x => x?.IVRs ?? new HashSet<int>(),
                                x => x?.OwnedIVRs ?? new HashSet<int>(),
                                x => // Provide IVRs REMOVE message
                                {
                                    IVRs IVRsMessage = new IVRs { Action = ActionType.Updated };
                                    IVRsMessage.Items.AddRange(x.Select(y => new IVRInfo { Action = ActionType.Deleted, Id = y }));
                                    return IVRsMessage;
                                },
                                x => // Provide IVRs ADD message
                                {
                                    return allIVRs.GetFullState(x, ActionType.Updated);
                                });

                    AdjustDistributionOfSystemExtensions("Parking", grp.ID,
                                allParkingReceivers,
                                thegroup.ParkingReceivers,
                                x => x?.ParkingReceivers ?? new HashSet<int>(),
                                () => // Provide group update
                                {
                                    return allParkings.GetFullState(thegroup.Parkings, ActionType.Updated);
                                },
                                () => new Parkings { Action = ActionType.FullUpdate }, // Stop distribution command
                                thegroup.Parkings,
                                x => x?.Parkings ?? new HashSet<int>(),
                                x => x?.OwnedParkings ?? new HashSet<int>(),
                                x => // Provide Parkings REMOVE message
                                {
                                    Parkings ParkingMessage = new Parkings { Action = ActionType.Updated };
                                    ParkingMessage.Items.AddRange(x.Select(y => new ParkingInfo { Action = ActionType.Deleted, Id = y }));
                                    return ParkingMessage;
                                },
                                x => // Provide Parkings ADD message
                                {
                                    return allParkings.GetFullState(x, ActionType.Updated);
                                });
                }
            }
        }

        /// <summary>
        /// Re-checks one client's place in the distribution lists, using whether its hash is
        /// currently in clientsHashes. Each group updates its own sets first, and then the global
        /// IVR and parking receiver sets follow. An online client joins a global set only when some
        /// group lists it, and an offline client is removed from both sets.
        /// </summary>
        internal void VerifyDistribution(int clientHash)
        {
            lock (this)
            {
                var isonline = ClientManager.clientsHashes.ContainsKey(clientHash);

                foreach (var item in groups)
                    item.Value.VerifyDistribution(clientHash, isonline);

                if (isonline)
                {
                    if (!allIVRReceivers.Contains(clientHash) && 
                         groups.Any(x=>x.Value.IvrReceivers.Contains(clientHash)))
                    {
                        Log.LogTrace("{ClientHash} has been added to IVR distribution list", clientHash);
                        allIVRReceivers.Add(clientHash);
                    }

                    if (!allParkingReceivers.Contains(clientHash) && 
                         groups.Any(x => x.Value.ParkingReceivers.Contains(clientHash)))
                    {
                        Log.LogTrace("{ClientHash} has been added to Parking distribution list", clientHash);
                        allParkingReceivers.Add(clientHash);
                    }
                }
                else
                {
                    if (allIVRReceivers.Remove(clientHash))
                        Log.LogTrace("{ClientHash} has been removed from IVR distribution list", clientHash);

                    if (allParkingReceivers.Remove(clientHash))
                        Log.LogTrace("{ClientHash} has been removed from Parking distribution list", clientHash);
                }
            }
        }

        /// <summary>
        /// Pushes a registration change to each group that shows the extension, and only where the
        /// group's stored value differs.
        /// </summary>
        internal void UpdateRegistrationStatus(DN ext)
        {
            bool newregstatus;

            lock (this)
            {
                newregstatus = ext.IsRegistered;

                // The member delta carries only Id and IsRegistered. Other member fields stay
                // unset, so receivers keep their current values.
                GroupMember GMUpdate = new GroupMember
                {
                    Action = ActionType.Updated,
                    Id = ext.ID,
                    IsRegistered = newregstatus
                };

                Groups GRPupdate = MakeUpdate(ActionType.Updated);

                foreach (var group in groups.Where(x =>
                {
                    // The Shown check guards the TheList indexer, because a member outside Shown
                    // might not be in the list. The stored value is updated inside the filter, so
                    // a repeated event with the same status sends nothing.
                    if (x.Value.Shown.Contains(ext.ID) &&
                        x.Value.Members.TheList[ext.ID].IsRegistered != newregstatus)
                    {
                        x.Value.Members.TheList[ext.ID].IsRegistered = newregstatus;
                        return true;
                    }

                    return false;
                }).Select(x => x.Value))
                {
                    Group ugroups = new Group
                    {
                        Action = ActionType.Updated,
                        Id = group.Id,
                        Members = new GroupMembers
                        {
                            Action = ActionType.Updated
                        }
                    };

                    // The member is wrapped in a skeleton group, as in UpdateCallInformation.
                    Group.MakeUpdate(ugroups, GMUpdate);

                    // The single message object is reused per group, as in Updated.
                    GRPupdate.Items.Add(ugroups);
                    ClientManager.NotifyClients(group.Receivers, GRPupdate);
                    GRPupdate.Items.Clear();
                }
            }
        }

        /// <summary>
        /// Derives busy and ringing from the extension's active connections. Any connection means
        /// busy, and any ringing connection means ringing. The method takes no lock of its own and
        /// is called from UpdateCallInformation while lock(this) is held.
        /// </summary>
        private void UpdateCallRelatedStatus(DN ext)
        {
            // The using declaration disposes the connections array when the method returns.
            using var arrayCalls = ext.GetActiveConnections().GetDisposer();

            var IsBusy      = arrayCalls.Length != 0; // There is active call
            var IsRinging   = arrayCalls.Any(x => x.Status == ConnectionStatus.Ringing);

            GroupMember GMUpdate = new GroupMember
            {
                Action      = ActionType.Updated,
                Id          = ext.ID,
                IsBusy      = IsBusy,
                IsRinging   = IsRinging
            };

            Groups GRPupdate = MakeUpdate(ActionType.Updated);

            // The Where lambda both tests and writes the stored flags, so each group is notified
            // once per real change. For example, going from idle to ringing sets IsBusy and
            // IsRinging to true and notifies. A second ringing event with the same flags notifies
            // no one.
            foreach (var group in groups.Where(x =>
            {
                if (x.Value.Shown.Contains(ext.ID) &&
                    (x.Value.Members.TheList[ext.ID].IsBusy != IsBusy ||
                     x.Value.Members.TheList[ext.ID].IsRinging != IsRinging))
                {
                    x.Value.Members.TheList[ext.ID].IsBusy      = IsBusy;
                    x.Value.Members.TheList[ext.ID].IsRinging   = IsRinging;
                    return true;
                }

                return false;
            }).Select(x => x.Value))
            {
                Group ugroups = new Group
                {
                    Action      = ActionType.Updated,
                    Id          = group.Id,
                    Members     = new GroupMembers
                    {
                        Action  = ActionType.Updated
                    }
                };

                Group.MakeUpdate(ugroups, GMUpdate);

                GRPupdate.Items.Add(ugroups);
                ClientManager.NotifyClients(group.Receivers, GRPupdate);
                GRPupdate.Items.Clear();
            }
        }

        /// <summary>
        /// Returns full call state for the given extension IDs. The sequence is lazy, so the
        /// lookups and cache fills happen when the caller enumerates it. SendFullStateImpl does
        /// that while holding lock(this).
        /// </summary>
        internal IEnumerable<GroupMember> GetCallsFullState(params int[] dnids)
        {
            List<GroupMember> calls = new ();
            try
            {
                return dnids.Select(dnid =>
                {
                    // A deep clone is returned, so callers that change the message cannot alter
                    // the cached baseline that later deltas are applied to.
                    if (_AllExtensionCalls.TryGetValue(dnid, out GroupMember? calls))
                        return Serializer.DeepClone(calls);
                    else
                    {
                        // On a cache miss for a real extension, the live connections are read
                        // through MemberCalls and stored, so later call events produce deltas.
                        var ext = PhoneSystem.Root.GetByID<Extension>(dnid);
                        if (ext != null)
                            return Serializer.DeepClone(_AllExtensionCalls[dnid] = new GroupMember
                            {
                                logRef = ext.Number,
                                Action = ActionType.Updated,
                                Id = dnid,
                                Connections = MemberCalls(ext)
                            });

                        // An ID that is not an extension gets an empty FullUpdate connection list,
                        // which is not cached.
                        return new GroupMember
                        {
                            Action = ActionType.Updated,
                            Id = dnid,
                            Connections = new LocalConnections
                            {
                                Action = ActionType.FullUpdate
                            }
                        };
                    }
                });
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to provide full call state for {Value}", string.Join(",", dnids.Select(x => x.ToString())));
                Log.LogException(ex, nameof(GetCallsFullState));
            }

            // The empty list is returned only if the catch ran.
            return calls;
        }

        /// <summary>
        /// Guards queueFullDataCollected. It also serves as the monitor the worker waits on and
        /// QueueFullState pulses.
        /// </summary>
        readonly object fullDataSync = new object();
        /// <summary>
        /// Not readonly, because the worker swaps in a fresh set for each batch.
        /// </summary>
        HashSet<FullUpdateData> queueFullDataCollected = new HashSet<FullUpdateData>();

        /// <summary>
        /// Queues a full-state refresh for one client. Duplicate requests from the same client
        /// collapse into one entry until the worker takes the batch.
        /// </summary>
        internal void QueueFullState(IClient theClient) 
        {
            var data = new FullUpdateData (theClient, System.DateTime.UtcNow);
            lock (fullDataSync)
            {
                if (queueFullDataCollected.Add(data))
                {
                    Log.LogTrace("GROUPUPDATER: Add request for full group information from session {SessionId}", data.Client.Session?.SessionID4Log);
                    // The worker waits only when the set is empty, so a pulse is needed only when
                    // the set goes from empty to one entry. Later additions join a batch that the
                    // worker will pick up anyway.
                    if (queueFullDataCollected.Count == 1) // We expect group just spin to check queue and just missed PULSE
                        Monitor.PulseAll (fullDataSync);
                }
                else
                    Log.LogTrace("GROUPUPDATER: Skip duplicated request for full group information from session {SessionId}", data.Client.Session?.SessionID4Log);
            }
        }

        /// <summary>
        /// Background loop that sends full state in batches. The set is drained under fullDataSync.
        /// Messages are built and sent under lock(this), and each group's messages are built once
        /// per batch and shared by every session receiving that group. Every target then also gets
        /// an IVR list and a parking list, which are empty when it receives none.
        /// </summary>
        private void SendFullStateImpl()
        {
            HashSet<FullUpdateData> queueToSend = new ();

            while (true)
            {
                try
                {
                    lock (fullDataSync)
                    {
                        // The worker waits only when nothing is queued. Requests that arrived
                        // while the previous batch was being sent are handled at once.
                        if (queueFullDataCollected.Count == 0)
                            while (!Monitor.Wait(fullDataSync)) ;

                        // Swapping the set keeps fullDataSync held only briefly. New requests go
                        // into the fresh set while this batch is sent.
                        queueToSend = Interlocked.Exchange(ref queueFullDataCollected, new HashSet<FullUpdateData>());
                        if (queueToSend.Count == 0)
                            continue;
                    }

                    lock (this)
                    {
                        var stopWatch = Stopwatch.StartNew();
                        var previousElapsed = stopWatch.Elapsed.TotalMilliseconds;

                        Log.LogTrace("GROUPUPDATER: Send Full info to {Count} clients", queueToSend.Count);

                        // Requests are grouped by DN hash, because one extension can have several
                        // sessions. Receiver sets hold DN hashes, and every session of a hash gets
                        // the same data.
                        var targets = queueToSend.GroupBy(x => x.Client.DNHash).ToDictionary (x=>x.Key, x => x.ToArray()); // Prepare the list of targets

                        // Only groups with at least one target among their receivers are prepared.
                        // Each entry holds the messages together with serialized bytes, so
                        // NotifyClient can reuse the bytes instead of serializing per session.
                        var fullUpdate = groups.Where (x => targets.Keys.Any(y => x.Value.Receivers.Contains(y))).ToDictionary(x => x.Key, x =>
                        (
                            protofull: MakeUpdate(ActionType.FullUpdate, x.Value),
                            protoupdate: MakeUpdate(ActionType.Updated, x.Value),
                            protocalls: MakeUpdate(ActionType.Updated, Group.MakeUpdate(new Group
                            {
                                Action = ActionType.Updated,
                                Id = x.Value.Id,
                                Members = new GroupMembers
                                {
                                    Action = ActionType.Updated
                                }
                            }, GetCallsFullState(x.Value.CallsShown.ToArray()))),
                            bytesupdate: ClientManager.serializer.Serialize(MakeUpdate(ActionType.Updated, x.Value)),
                            bytesfull: ClientManager.serializer.Serialize(MakeUpdate(ActionType.FullUpdate, x.Value)),
                            bytescalls: ClientManager.serializer.Serialize(MakeUpdate(ActionType.Updated, Group.MakeUpdate(new Group
                            {
                                Action = ActionType.Updated,
                                Id = x.Value.Id,
                                Members = new GroupMembers
                                {
                                    Action = ActionType.Updated
                                }
                            }, GetCallsFullState(x.Value.CallsShown.ToArray()))))
                        ));

                        // Holds the DN hashes that have not yet been sent any group in this batch.
                        var needfullupdate = targets.Keys.ToHashSet();

                        Log.LogTrace("GROUPUPDATER: Data has been prepared for {Count} clients - {Elapsed}ms", queueToSend.Count, stopWatch.Elapsed.TotalMilliseconds - previousElapsed);
                        previousElapsed = stopWatch.Elapsed.TotalMilliseconds;

                        foreach(var group in fullUpdate)
                            foreach (var client in targets.Where(x => groups[group.Key].Receivers.Contains(x.Key)))
                            {
                                // Remove is true the first time a DN hash is met. The first group
                                // sent to it takes the protofull and bytesfull pair, and every
                                // later group takes the protoupdate and bytesupdate pair.
                                var isupdate = needfullupdate.Remove(client.Key);

                                foreach (var cdata in client.Value)
                                {
                                    if (Log.IsEnabled(LogLevel.Trace))
                                    {
                                        var session = cdata.Client.Session?.SessionID4Log ?? "";
                                        if (isupdate)
                                            Log.LogTrace("Send full state of the group '{Name}' to {SessionId} as Groups.FullUpdate ({Count} bytes)", group.Value.protofull.Items.First().Name, session, group.Value.bytesfull.Length);
                                        else
                                            Log.LogTrace("Send full state of the group '{Name}' to {SessionId} as Groups.Updated ({Count} bytes)", group.Value.protoupdate.Items.First().Name, session, group.Value.bytesupdate.Length);
                                    }

                                    ClientManager.NotifyClient(cdata.Client, isupdate?group.Value.protofull:group.Value.protoupdate, isupdate?group.Value.bytesfull:group.Value.bytesupdate);

                                    // Call details follow only for sessions whose DN hash is in
                                    // the group's CallsReceivers.
                                    if (groups[group.Key].CallsReceivers.Contains(cdata.Client.DNHash))
                                    {
                                        if (Log.IsEnabled(LogLevel.Trace))
                                        {
                                            var name = group.Value.protofull.Items.First().Name;
                                            Log.LogTrace("Send full call state information of the group '{Name}' to {SessionId} ({Count} bytes)", name, cdata.Client.Session?.SessionID4Log ?? "", group.Value.bytescalls.Length);
                                        }

                                        ClientManager.NotifyClient(cdata.Client, group.Value.protocalls, group.Value.bytescalls);
                                    }
                                }
                            }

                        // A DN hash that receives no group at all still gets an empty FullUpdate
                        // Groups, so its sessions get a reply.
                        foreach (var updatedClient in needfullupdate.SelectMany(x => targets[x]))
                            ClientManager.NotifyClient(updatedClient.Client, MakeUpdate(ActionType.FullUpdate), (byte[]?)null);

                        // ========
                        // Section to update full state of IVRs and Parking

                        var needfullpark = targets.Keys.ToHashSet();
                        var needfullIVR = targets.Keys.ToHashSet();

                        needfullIVR.IntersectWith(allIVRReceivers);
                        needfullpark.IntersectWith(allParkingReceivers);

                        // The per-group entities are paired with the targets that receive them.
                        // Groups with no entities or no such targets are dropped.
                        var ParkingsPerClient = groups.Select(x => (key: x.Key, entities: x.Value.Parkings, clients: x.Value.ParkingReceivers.Intersect(needfullpark).ToHashSet()))
                                                  .Where(x => x.entities.Count != 0 && x.clients.Count != 0)
                                                  .ToDictionary(x => x.key);

                        var IVrsPerClient = groups.Select(x => (key: x.Key, entities: x.Value.IVRs, clients: x.Value.IvrReceivers.Intersect(needfullIVR).ToHashSet()))
                                                  .Where(x => x.entities.Count != 0 && x.clients.Count != 0)
                                                  .ToDictionary(x => x.key);

                        foreach (var target in targets)
                        {
                            // Remove both tests membership and consumes the entry. A DN hash
                            // sharing a key with itself cannot occur, because targets keys are
                            // distinct.
                            var sendIVRFull     = needfullIVR.Remove(target.Key);
                            var sendParkFull    = needfullpark.Remove(target.Key);

                            var full_ivr = new IVRs { Action = ActionType.FullUpdate };
                            var full_parking = new Parkings { Action = ActionType.FullUpdate };

                            // The entities of every group the client receives through are combined
                            // into one set. For example, client 5 receiving IVRs through group A
                            // {10,11} and group B {11,12} gets one full list for {10,11,12}.
                            if (sendIVRFull)
                                full_ivr.Items.AddRange(allIVRs.GetFullState (IVrsPerClient.Where(x => 
                                    x.Value.clients.Contains(target.Key)).SelectMany (x=>x.Value.entities).ToHashSet(), ActionType.FullUpdate).Items);

                            if (sendParkFull)
                                full_parking.Items.AddRange(allParkings.GetFullState (ParkingsPerClient.Where(x =>
                                    x.Value.clients.Contains(target.Key)).SelectMany(x => x.Value.entities).ToHashSet(), ActionType.FullUpdate).Items);

                            foreach (var session in target.Value.Select(x=>x.Client))
                            {
                                if (Log.IsEnabled(LogLevel.Trace))
                                {
                                    if (sendIVRFull)
                                        Log.LogTrace("Sending full IVR state to the client {SessionId}", session.Session?.SessionID4Log);
                                    else
                                        Log.LogTrace("Sending empty IVR state to client {SessionId}", session.Session?.SessionID4Log);
                                }

                                ClientManager.NotifyClient(session, full_ivr, null);

                                if (Log.IsEnabled(LogLevel.Trace))
                                {
                                    if (sendParkFull)
                                        Log.LogTrace("Sending full parking state to the client {SessionId}", session.Session?.SessionID4Log);
                                    else
                                        Log.LogTrace("Sending empty parking state to client {SessionId}", session.Session?.SessionID4Log);
                                }

                                ClientManager.NotifyClient(session, full_parking, null);
                            }
                        }

                        if    (Log.IsEnabled(LogLevel.Trace))
                        {
                            Log.LogTrace("GROUPUPDATER: Prepared data has been send to {Count} clients - {Elapsed}ms", queueToSend.Count, stopWatch.Elapsed.TotalMilliseconds - previousElapsed);

                            // Latency is measured from each request's RequestedAt to now, and the
                            // worst one in the batch is logged.
                            var maxlattency = targets.SelectMany(x => x.Value)
                                                     .Select(x => System.DateTime.UtcNow - x.RequestedAt)
                                                     .Max();

                            Log.LogTrace("GROUPUPDATER: Everything is done for {Count} clients - total time {Elapsed}ms (Max Lattency of this delivery is {Value})", queueToSend.Count, stopWatch.Elapsed.TotalMilliseconds, maxlattency);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged, and the loop continues, so one bad batch does not
                    // stop the sender.
                    Log.LogError(ex, "Exception");
                }
            }
        }

        /// <summary>
        /// Stores a received group by Id, replacing any earlier entry in TheList, after building
        /// its lookup. Items gets an extra entry here, and Merge(Groups) rebuilds Items from
        /// TheList afterwards. Groups without an Id are ignored.
        /// </summary>
        public new void Merge(Group group)
        {
            if (group.Id.HasValue)
            {
                group.BuildList();
                TheList[group.Id.Value] = group;
                Items.Add(group);
            }
        }

        /// <summary>
        /// Applies an Updated message to this held copy. Deleted removes the entry. FullUpdate, or
        /// a group not held yet, replaces it whole. Updated copies only the fields that are
        /// non-null. Any other top-level action throws.
        /// </summary>
        public new void Merge(Groups update)
        {
            if (update.Action == ActionType.Updated)
            {
                foreach (var group in update.Items)
                {
                    if (group.Id != null)
                    {
                        TheList.TryGetValue(group.Id.Value, out var currentGroupInfo);

                        // Removal touches only TheList. Items drops the group when it is rebuilt
                        // at the end.
                        if (group.Action == ActionType.Deleted)
                        {
                            if (currentGroupInfo != null)
                                TheList.Remove(group.Id.Value);
                        }
                        else if (group.Action == ActionType.FullUpdate || currentGroupInfo == null)
                            Merge(group);
                        else if (group.Action == ActionType.Updated)
                        {
                            // A null field means unchanged, so a field cannot be cleared through
                            // an Updated message.
                            if (group.Name != null)
                                currentGroupInfo.Name = group.Name;

                            if (group.Language != null)
                                currentGroupInfo.Language = group.Language;

                            if (group.CurrentGroupHours != null)
                                currentGroupInfo.CurrentGroupHours = group.CurrentGroupHours;

                            if (group.OverrideExpiresAt != null)
                                currentGroupInfo.OverrideExpiresAt = group.OverrideExpiresAt;

                            if (group.OpenedHoursOperator != null)
                                currentGroupInfo.OpenedHoursOperator = group.OpenedHoursOperator;

                            if (group.BreakTimeOperator != null)
                                currentGroupInfo.BreakTimeOperator = group.BreakTimeOperator;

                            if (group.ClosedHoursOperator != null)
                                currentGroupInfo.ClosedHoursOperator = group.ClosedHoursOperator;

                            if (group.CustomOperator != null)
                                currentGroupInfo.CustomOperator = group.CustomOperator;

                            if (group.OpenedHoursPrompt != null)
                                currentGroupInfo.OpenedHoursPrompt = group.OpenedHoursPrompt;

                            if (group.ClosedHoursPrompt != null)
                                currentGroupInfo.ClosedHoursPrompt = group.ClosedHoursPrompt;

                            if (group.BreakTimePrompt != null)
                                currentGroupInfo.BreakTimePrompt = group.BreakTimePrompt;

                            if (group.CustomPrompt != null)
                                currentGroupInfo.CustomPrompt = group.CustomPrompt;

                            if (group.DisableOpenedHoursPrompt != null)
                                currentGroupInfo.DisableOpenedHoursPrompt = group.DisableOpenedHoursPrompt;

                            if (group.DisableClosedHoursPrompt != null)
                                currentGroupInfo.DisableClosedHoursPrompt = group.DisableClosedHoursPrompt;

                            if (group.DisableBreakTimePrompt != null)
                                currentGroupInfo.DisableBreakTimePrompt = group.DisableBreakTimePrompt;

                            if (group.DisableCustomPrompt != null)
                                currentGroupInfo.DisableCustomPrompt = group.DisableCustomPrompt;

                            if (group.AllowCallService != null)
                                currentGroupInfo.AllowCallService = group.AllowCallService;

                            if (group.Members != null)
                            {
                                // A FullUpdate member list is compared against the held members,
                                // while an Updated list is merged into them with the sender's
                                // FromLocalPbx flag.
                                if (group.Members.Action == ActionType.FullUpdate)
                                    group.Members.CompareAndUpdate(currentGroupInfo.Members);
                                else if (group.Members.Action == ActionType.Updated)
                                    currentGroupInfo.Members.Merge(group, update.FromLocalPbx);
                            }
                        }
                    }
                }

                // Items is rebuilt from TheList, so it has one entry per Id in the order of the
                // dictionary.
                Items.Clear ();
                Items.AddRange(TheList.Values);
            }
            else
                throw new InvalidOperationException("Not supported operation");
        }

        /// <summary>
        /// Compares this copy with a full update through JoinTool. The result carries this
        /// instance's FromLocalPbx. A null result is passed through unchanged.
        /// </summary>
        public Groups? CompareAndUpdate(Groups fullUpdate)
        {
            var ret = JoinTool.CompareAndUpdate<Groups, Group>(this, fullUpdate);
            
            if (ret != null)
                ret.FromLocalPbx = FromLocalPbx;

            return ret;
        }



        /// <summary>
        /// Multi-line diagnostic text. Origin has three cases: local, remote with its name and
        /// bridge, or undefined when FromLocalPbx is null. Members are listed only when a member
        /// list is present.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append("Groups: ");
            if (FromLocalPbx != null && FromLocalPbx.Value)
                sb.AppendLine("from local PBX");
            else
                if (FromLocalPbx != null && (FromLocalPbx.Value) == false)
            {
                sb.AppendFormat("from '{0}' PBX, BridgeId={1}", RemotePbx, BridgeNumber).AppendLine();
            }
            else
                sb.AppendLine("from undefined");

            sb.AppendLine("ActionType = " + Action.ToString());
            sb.AppendLine("Groups count = " + Items.Count.ToString());

            foreach (var group in Items)
            {
                if (group.Members == null || group.Members.Items == null)
                {
                    sb.AppendFormat("Group Id={0}, name={1}, Action={2}", group.Id, group.Name ?? "null", group.Action).AppendLine();
                }
                else
                {
                    sb.AppendFormat("Group Id={0}, name={1}, Action={2}, Members.Count={3}, Members.Action={4}",
                        group.Id, group.Name ?? "null", group.Action, group.Members.Items.Count, group.Members.Action).AppendLine();

                    sb.AppendLine("Members:").AppendLine(string.Join("\r\n", group.Members.Items.Select(x => x.ToString())));
                }
            }

            return sb.ToString();
        }

        private ActionType? _Action;
        /// <summary>
        /// Field numbers and required flags form the wire contract with clients. Changing them
        /// breaks decoding on the other side.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        /// <summary>
        /// There is no setter. protobuf-net fills the existing list while deserializing.
        /// </summary>
        private readonly List<Group> _Items = new List<Group>();
        [ProtoMember(2, Name = @"Items", DataFormat = DataFormat.Default)]
        public List<Group> Items
        {
            get { return _Items; }
        }

        private bool? _FromLocalPbx;
        [ProtoMember(3, IsRequired = true, Name = @"FromLocalPbx", DataFormat = DataFormat.Default)]
        public bool? FromLocalPbx
        {
            get { return _FromLocalPbx; }
            set { _FromLocalPbx = value; }
        }

        private string? _RemotePbx;
        /// <summary>
        /// RemotePbx and BridgeNumber are shown by ToString only when FromLocalPbx is false.
        /// </summary>
        [ProtoMember(4, IsRequired = false, Name = @"RemotePbx", DataFormat = DataFormat.Default)]
        [DefaultValue((string?)null)]
        public string? RemotePbx
        {
            get { return _RemotePbx; }
            set { _RemotePbx = value; }
        }

        private string? _BridgeNumber;
        [ProtoMember(5, IsRequired = false, Name = @"BridgeNumber", DataFormat = DataFormat.Default)]
        [DefaultValue((string?)null)]
        public string? BridgeNumber
        {
            get { return _BridgeNumber; }
            set { _BridgeNumber = value; }
        }

        private bool? _IsConnected;
        [ProtoMember(6, IsRequired = false, Name = @"IsConnected", DataFormat = DataFormat.Default)]
        [DefaultValue((string?)null)]
        public bool? IsConnected
        {
            get { return _IsConnected; }
            set { _IsConnected = value; }
        }

        private bool? _IsAllowed;
        [ProtoMember(7, IsRequired = false, Name = @"IsAllowed", DataFormat = DataFormat.Default)]
        [DefaultValue((string?)null)]
        public bool? IsAllowed
        {
            get { return _IsAllowed; }
            set { _IsAllowed = value; }
        }

        private string? _Prefix;
        [ProtoMember(8, IsRequired = false, Name = @"Prefix", DataFormat = DataFormat.Default)]
        [DefaultValue((string?)null)]
        public string? Prefix
        {
            get { return _Prefix; }
            set { _Prefix = value; }
        }

        /// <summary>
        /// Holds protobuf fields that this class does not declare, so a message read and written
        /// again keeps them.
        /// </summary>
        private IExtension? extensionObject;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
