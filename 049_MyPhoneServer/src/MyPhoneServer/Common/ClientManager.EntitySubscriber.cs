/*
 * Turns change notifications for configuration entities and live state into updates of lookup and
 * push storage, per-extension state, group and queue trackers, the override schedule and connected
 * clients. Handlers that touch client data take the clientsHashes lock, so client sets, extension
 * states, the registrar ID set and call snapshots all change under one monitor. A Reloaded
 * operation rebuilds whole collections instead of applying a single object's change. Deletions
 * disconnect clients and drop their state. Call events merge the participants of the current and
 * previous call snapshots, so a party who has just left still gets the final update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using ExtensionUtils;
using Integration.Crm;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using MyPhoneServer.Common.WebRTC;
using Npgsql;
using SOLLAVEX.Configuration;
using ActionType = MyPhone.Notifications.ActionType;
using Task = System.Threading.Tasks.Task;
using Group = SOLLAVEX.Configuration.Group;
using GroupMember = SOLLAVEX.Configuration.GroupMember;
using static SOLLAVEX.Configuration.OMCallCollector;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        private partial class ClientManagerSubscriber :
            Entity<DN, DNObject>.ISubscriber, ISubscriber<DN, DNObject>,
            Entity<PhoneBookEntry, PhoneBookEntryObject>.ISubscriber, ISubscriber<PhoneBookEntry, PhoneBookEntryObject>,
            Entity<Group, GroupObject>.ISubscriber, ISubscriber<Group, GroupObject>,
            Entity<ActiveConnection, ActiveConnectionObject>.ISubscriber, ISubscriber<ActiveConnection, ActiveConnectionObject>,
            Entity<PhoneSystem, ServerConnectionObject>.ISubscriber, ISubscriber<PhoneSystem, ServerConnectionObject>,
            Entity<DN, RegistrationObject>.ISubscriber, ISubscriber<DN, RegistrationObject>,
            Entity<RegistrarRecord, RegistrarObject>.ISubscriber, ISubscriber<RegistrarRecord, RegistrarObject>,
            Entity<Parameter, ParameterObject>.ISubscriber, ISubscriber<Parameter, ParameterObject>,
            Entity<Statistics, ConferenceStateObject>.ISubscriber, ISubscriber<Statistics, ConferenceStateObject>,
            Entity<Statistics, StatisticsObject>.ISubscriber, ISubscriber<Statistics, StatisticsObject>,
            Entity<Statistics, RecordingDataEntryObject>.ISubscriber, ISubscriber<Statistics, RecordingDataEntryObject>,
            Entity<Statistics, MissedCallsObject>.ISubscriber, ISubscriber<Statistics, MissedCallsObject>,
            Entity<Statistics, ScheduledConfObject>.ISubscriber, ISubscriber<Statistics, ScheduledConfObject>,
            Entity<GroupMember, GroupMemberObject>.ISubscriber, ISubscriber<GroupMember, GroupMemberObject>,
            Entity<Tenant, TenantObject>.ISubscriber, ISubscriber<Tenant, TenantObject>,
            Entity<Statistics, VoiceMailEntryObject>.ISubscriber, ISubscriber<Statistics, VoiceMailEntryObject>
        {
            /// <summary>
            /// The connection to the configuration server: requests are refused while it is gone
            /// (ConfigurationServerConnected), and served again once it is back.
            /// </summary>
            public void EventListener(Operation op, PhoneSystem obj, ServerConnectionObject name)
            {
                ConfigurationServerConnected = op != Operation.Deleted;
            }

            public void EventListener(Operation op, DN obj, DNObject name)
            {
                // On Reloaded, queues, bridges, the override schedule and the mapping are rebuilt
                // and the handler returns at once, so obj is never read.
                if (op == Operation.Reloaded)
                {
                    allQueues.Reload();
                    BridgeManager.Initialize(phonesystem);
                    overrideSchedule.Reload();
                    BuildNewMapping();
                    return;
                }
                // Null objects and hot-desking DNs are ignored. Lookup and push storage below are
                // updated before the clientsHashes lock is taken.
                if (obj == null || obj.IsHotdesking())
                    return;

                LookupCollection.UpdateDN(op, obj);
                PushStorage.UpdateDN(op, obj);
                lock (clientsHashes)
                {
                    groupsUpdater.Updated(op, obj);
                    UpdateVoiceMailBox(op, obj);
                    if (obj is Extension ext && op != Operation.Deleted)
                    {
                        int extId = ext.ID;
                        // NeedRestart returns two flags for this extension. The clients chosen
                        // from them are disconnected before the update is sent, so only the
                        // clients that stay connected get it.
                        var (restartRequired, silentNotifyOnly) = GetMyExtensionInfo(ext).NeedRestart(ext);
                        if ((restartRequired || silentNotifyOnly) && clientsHashes.TryGetValue(extId, out var clients))
                        {
                            // Both flags true disconnects every client. Only restartRequired
                            // disconnects web clients. Only silentNotifyOnly disconnects the other
                            // clients. For example, (true, false) drops just the web clients.
                            Func<IClient, bool> selector =
                                restartRequired && silentNotifyOnly ?
                                    _ => true : restartRequired ?
                                        client => (client.Session?.ClientInfo).IsWebclient() :
                                            client => !(client.Session?.ClientInfo).IsWebclient();
                            foreach (var client in clients.Where(selector))
                                client.Disconnect();
                        }

                        // A null result means there is nothing to push. The queue agent update
                        // below still runs for every extension that was not deleted.
                        var update = UpdateMyExtensionInfo(ext);
                        if (update != null)
                        {
                            // If any override field changed, the schedule is kept in step by
                            // extension number. An active override is upserted with its expiry
                            // time, and an inactive one is removed.
                            if (update.HasCurrentProfileOverride != null
                                || update.OverrideExpiresAtUTCTime != null
                                || update.CurrentProfileOverride != null)
                            {
                                if (ext.IsOverrideActiveNow)
                                    overrideSchedule.UpdateOrInsert(ext.OverrideExpiresAt, ext.Number);
                                else
                                    overrideSchedule.RemoveEntity(ext.Number, true);
                            }
                            NotifyClient(extId, update);
                        }
                        allQueues.UpdateAgent(ext);
                    }
                    else
                    {
                        // This branch handles deletion of any non-extension DN, and of an
                        // extension only when op is Deleted. Its override entry is dropped, its
                        // clients are disconnected, its client set is removed and group
                        // distribution is checked again.
                        if (op == Operation.Deleted && obj != null)
                        {
                            overrideSchedule.RemoveEntity(obj.Number, true);
                            if (clientsHashes.TryGetValue(obj.ID, out var clients))
                            {
                                foreach (var client in clients)
                                    client.Disconnect();
                                clientsHashes.Remove(obj.ID);
                                groupsUpdater.VerifyDistribution(obj.ID);
                            }

                            // The name stays empty when no state is known. With last-first order,
                            // LastName "Smith" and an empty FirstName give "Smith, ", which the
                            // trims reduce to "Smith". In first-last order, the same data gives "
                            // Smith", which becomes "Smith".
                            string removingDisplayName = "";
                            if (extensionStates.TryGetValue(obj.ID, out var info))
                            {
                                removingDisplayName = (PhonebookLastFirst ? info.LastName + ", " + info.FirstName : info.FirstName + " " + info.LastName).Trim().Trim(',').Trim();
                                extensionStates.Remove(obj.ID);
                            }
                            // CheckSystemOwner runs only when the deleted DN is an extension.
                            if (obj is Extension) CheckSystemOwner(true);
                            ChatManager.PutRemovingExt(new (obj.Number, removingDisplayName));
                        }
                        // External lines go to bridges and WebRTC, and the mapping is rebuilt on
                        // every operation, deletion included.
                        if (obj is ExternalLine line)
                        {
                            BridgeManager.BridgeUpdate(op, line);
                            WebRTCFactory.Instance()?.ExternalLineUpdated(line, op == Operation.Deleted);
                            BuildNewMapping();
                        }
                        if (obj is SOLLAVEX.Configuration.Queue queue)
                        {
                            allQueues.UpdateQueue(op, queue);
                            BuildNewMapping();
                            // Chat cleanup runs on the thread pool without being awaited, so its
                            // async work does not run under the clientsHashes lock.
                            if (op == Operation.Deleted)  Task.Run(async () => await ChatManager.OnQueueDeleted(queue.Number));
                        }
                        if (obj is RingGroup rg)
                        {
                            BuildNewMapping();
                            if (op == Operation.Deleted)  Task.Run(async () => await ChatManager.OnQueueDeleted(rg.Number));
                        }
                    }
                    // This check sits outside the if/else, so any IVR change, of any operation,
                    // rebuilds the mapping.
                    if (obj is IVR) BuildNewMapping();
                }
            }

            public void EventListener(Operation op, PhoneBookEntry obj, PhoneBookEntryObject name)
            {
                // A reload only refreshes LookupCollection and sends nothing to clients.
                if (op == Operation.Reloaded)
                {
                    Log.LogTrace("LookupCollection reloaded");
                    LookupCollection.ReloadAll();
                    return;
                }
                if (obj == null)
                    return;
                // A non-null DN means the entry belongs to a user, marked USER. A null DN means a
                // plain contact, marked CONTACT.
                var dn = obj.GetDN();
                LookupCollection.UpdateContact(op, obj);
                // In single-group mode, plain contact changes update lookups but are not pushed to
                // clients.
                if (IsSingleGroupMode && dn == null)
                    return;
                lock (clientsHashes)
                {
                    // For operations other than Deleted, Updated and Inserted, Update stays unset
                    // and the response is still sent.
                    var resp = new ResponseContactChanged();
                    if (op == Operation.Deleted)
                        resp.Update = new MyPhone.Notifications.Contact
                        {
                            Id = obj.ID,
                            Action = ActionType.Deleted,
                            ContactType = (dn == null ? ContactType.CompanyPhonebook : ContactType.LocalUser)
                        };
                    else if (op == Operation.Updated || op == Operation.Inserted)
                        resp.Update = new MyPhone.Notifications.Contact(obj, dn == null ? ContactType.CompanyPhonebook : ContactType.LocalUser);
                    
                    // Plain contact changes go to all clients except bridges. Changes to a user
                    // entry go only to the clients of that DN.
                    if (dn == null)
                        NotifyAllExceptBridges(resp, false);
                    else
                        NotifyClient(dn.ID, resp);
                }
            }

            public void EventListener(Operation op, Group obj, GroupObject name)
            {
                lock (clientsHashes)
                {
                    // A reload resets the group tracker from a fresh list of extension groups. The
                    // disposer releases that list when the block ends.
                    if (op == Operation.Reloaded)
                    {
                        using var groups = PhoneSystem.Root.GetExtensionGroups().GetDisposer();
                        groupsUpdater.Reset(groups);
                    }
                    else if (obj != null)
                    {
                        groupsUpdater.Updated(op, obj);
                        BuildNewMapping();
                    }
                }
            }

            public void EventListener(Operation op, ActiveConnection obj, ActiveConnectionObject name)
            {
                lock (clientsHashes)
                {
                    // A reload rebuilds queues only. lastCallsUpdate is left untouched.
                    if (op == Operation.Reloaded)
                    {
                        allQueues.Reload();
                        return;
                    }
                    // Connections whose CallID is 0 are ignored.
                    if (obj != null && obj.CallID != 0)
                    {
                        Log.LogDebug("Connection: {Data}", obj);
                        HashSet<int> participants = null;
                        // Participants are the union of the previous and current snapshots. For
                        // example, previous {101,102} and current {102,103} give {101,102,103}, so
                        // 101, who left, is still notified. If the call state is gone, the
                        // previous participants are used and the stored snapshot is removed.
                        var callObj = CallStorage.GetCallState(obj.CallID);
                        if (lastCallsUpdate.TryGetValue(obj.CallID, out var prevCallObj))
                            participants = callObj != null
                                ? new HashSet<int>(callObj.Participants.Union(prevCallObj.Participants))
                                : prevCallObj.Participants;
                        else participants = callObj?.Participants;
                        if (callObj != null)
                            lastCallsUpdate[obj.CallID] = callObj;
                        else lastCallsUpdate.Remove(obj.CallID);
                        // With no snapshot at all, the connection's own DN is the only
                        // participant. If it has no DN either, nothing is notified.
                        if (participants == null)
                        {
                            if (obj.DN?.ID is { } dnId)
                                participants = [dnId];
                            else return;
                        }
                        else if (obj.DN?.ID is { } id)
                            participants.Add(id);
                        // The queue-wide call update runs once per connection. The per-queue and
                        // group updates below run once per participant.
                        allQueues.UpdateCall(op, obj);
                        foreach (var extId in participants)
                        {
                            if (extensionStates.TryGetValue(extId, out var state))
                            {
                                // A null result means this participant's state is unchanged. The
                                // notification goes to the ID held in the state, not to the loop
                                // key.
                                var updated = state.UpdateCalls(op, obj);
                                if (updated != null && state.Id is { } stateId)
                                    NotifyClient(stateId, updated);
                            }
                            // The cached DN decides the route: queues get a per-queue call update,
                            // and any other DN goes to the group tracker.
                            if (ObjectModel.GetCachedObject<DN, DNObject>(DNObject.EntityType, extId) is { } extOrQueue)
                            {
                                if (extOrQueue is Queue queue)
                                    allQueues.UpdateCall(queue, op, obj);
                                else groupsUpdater.UpdateCallInformation(extOrQueue, op, obj);
                            }
                        }
                    }
                }
            }

            public void EventListener(Operation op, Statistics obj, ScheduledConfObject name)
            {
                if (obj == null)
                    return;
                // Only inserts and updates reach the conference schedule. Deletes and reloads are
                // dropped, and no lock is taken.
                if (op == Operation.Updated || op == Operation.Inserted)
                    allConferences.NotifyScheduleUpdate(obj);
            }

            public void EventListener(Operation op, RegistrarRecord objref, RegistrarObject name)
            {
                if (op == Operation.Reloaded)
                {
                    // Clearing the known registrar IDs means the next insert or update of each
                    // record triggers a group registration check again.
                    lock (clientsHashes)
                        knownRegistrar.Clear();
                    return;
                }
                if (objref?.DN == null || objref.DN.IsHotdesking()) return;
                lock (clientsHashes)
                {
                    if (objref.DN is Extension ext)
                    {
                        // UpdateRegistrations returns null when there is nothing for the
                        // extension's clients.
                        var regInfo = UpdateRegistrations(ext, op, objref);
                        if (regInfo != null) NotifyClient(ext.ID, regInfo);
                        if (op == Operation.Inserted || op == Operation.Updated)
                        {
                            // Add returns false for a record ID that is already known, so only the
                            // first insert or update of a registrar record checks group
                            // registration status again.
                            if (knownRegistrar.Add(objref.ID))
                            {
                                Log.LogDebug("{Data}.REGISTRAR - verify group member registration status", op);
                                groupsUpdater.UpdateRegistrationStatus(ext);
                            }
                        }
                        else if (op == Operation.Deleted)
                        {
                            // A deletion always forgets the record ID and checks the extension's
                            // group registration status again.
                            Log.LogDebug("{Data}.REGISTRAR - verify group member registration status", op);
                            knownRegistrar.Remove(objref.ID);
                            groupsUpdater.UpdateRegistrationStatus(ext);
                        }
                    }
                }
            }

            // RegistrationObject notifications for DNs are accepted and nothing is done with them.
            public void EventListener(Operation op, DN objref, RegistrationObject name)
            {
            }
        }
    }
}
