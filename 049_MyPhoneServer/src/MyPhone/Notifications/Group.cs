/*
 * Mirrors one call group from the phone-system configuration as a protobuf message and keeps sets
 * of user IDs that decide who receives which updates about it. The constructor snapshots the
 * group, sorts members by their rights through TakeDistributionInfo, builds the presence, call,
 * IVR and parking recipient sets, and pushes first updates to clients found in
 * ClientManager.clientsHashes. DistributeUpdate runs on each configuration change: it recomputes
 * the same sets, diffs them against the stored ones, and sends property deltas, member changes,
 * full updates or deletions through ClientManager. VerifyDistribution and VerifyGlobalDistribution
 * adjust the active sets as clients come and go or extensions are added and removed. SyncProps2
 * turns two Group snapshots into a delta message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using MyPhoneServer;
using MyPhoneServer.Common;
using LoggerNet;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using System.Collections;

namespace MyPhone.Notifications
{
    /// <summary>
    /// Serialised by protobuf-net under the contract name Group. An instance is either the
    /// server-side state for one group, when built from configuration, or a plain message, when
    /// built with the empty constructor; a message carries only the fields that are set.
    /// </summary>
    [ProtoBuf.ProtoContract(Name = "Group")]
    public class Group : IExtensibleExtGeneric<Group>, IExtensibleExt, ProtoBuf.IExtensible
    {
        /// <summary>
        /// Visibility recorded by the constructor or by DistributeUpdate. DistributeUpdate compares
        /// the new visibility with it to decide whether the presence list is rebuilt from scratch
        /// or patched.
        /// </summary>
        private Group.VisibilityType lastVisibility;
        /// <summary>
        /// Role name mapped to its parsed rights descriptor, written by the constructor and by
        /// DistributeUpdate when rights changed. Roles whose data fails to parse are dropped. Being
        /// static, it holds whatever any Group instance stored last.
        /// </summary>
        private static Dictionary<string, SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor> lastRightsDecriptors = null;
        /// <summary>
        /// Maps the GLOBALLY_VISIBLE property: "1" gives GLOBALPRESENCE, "2" gives INVISIBLE, and
        /// any other value, including a missing one, gives PRESENCE, so UNDEFINED is never
        /// returned.
        /// </summary>
        private static Group.VisibilityType GetCurrentVisibility(SOLLAVEX.Configuration.Group grp)
        {
            switch (grp.GetPropertyValue("GLOBALLY_VISIBLE"))
            {
                case "1":
                    return VisibilityType.GLOBALPRESENCE;
                case "2":
                    return VisibilityType.INVISIBLE;
                default:
                    return VisibilityType.PRESENCE;
            }
        }

        /// <summary>
        /// Appends members to grp.Members.Items and returns the same grp, so grp.Members must
        /// already be set. Members marked FullUpdate are deep-cloned with protobuf-net, so the
        /// message does not share them with the stored list; other members are added by reference.
        /// The sequence is enumerated here, which also runs the side effects of a lazy query such
        /// as the one DistributeUpdate builds for shown-member changes.
        /// </summary>
        public static Group MakeUpdate(Group grp, params IEnumerable<MyPhone.Notifications.GroupMember> member)
        {
            grp.Members.Items.AddRange((from x in member
                                        select x.Action == ActionType.FullUpdate ? ProtoBuf.Serializer.DeepClone(x) : x));
            return grp;
        }

        /// <summary>
        /// Builds a standalone FullUpdate message with every group property and each current
        /// member, for clients that newly gain sight of the group. The group is FullUpdate while
        /// its member container is Updated. Forward destinations and prompt strings are shared
        /// references, not copies.
        /// </summary>
        public Group GetFullUpdate()
        {
            Group grp = new Group() { Id = this.Id, Name = this.Name, Language = this.Language, Action = ActionType.FullUpdate, CurrentGroupHours = this.CurrentGroupHours, OverrideExpiresAt = this.OverrideExpiresAt, OpenedHoursOperator = this.OpenedHoursOperator, BreakTimeOperator = this.BreakTimeOperator, ClosedHoursOperator = this.ClosedHoursOperator, CustomOperator = this.CustomOperator };
            grp.Members = new GroupMembers() { Action = ActionType.Updated };
            grp.OpenedHoursPrompt = this.OpenedHoursPrompt;
            grp.ClosedHoursPrompt = this.ClosedHoursPrompt;
            grp.BreakTimePrompt = this.BreakTimePrompt;
            grp.CustomPrompt = this.CustomPrompt;
            grp.DisableOpenedHoursPrompt = this.DisableOpenedHoursPrompt;
            grp.DisableClosedHoursPrompt = this.DisableClosedHoursPrompt;
            grp.DisableBreakTimePrompt = this.DisableBreakTimePrompt;
            grp.DisableCustomPrompt = this.DisableCustomPrompt;
            grp.AllowCallService = this.AllowCallService;
            // Fills the new message from this instance's Members.Items; MakeUpdate clones the
            // stored FullUpdate members.
            MakeUpdate(grp, Members.Items);
            return grp;
        }


        /// <summary>
        /// Created when the type is first initialised, so InjectionVariables.LoggerFactory must be
        /// available before any Group is used.
        /// </summary>
        private readonly static ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.Group");
        /// <summary>
        /// One shared FullUpdate LocalConnections with nothing else set. Putting it in a member's
        /// Connections tells call clients that the member's call list is empty, for example when
        /// the member stops being call-shown or a client loses call rights.
        /// </summary>
        private static readonly LocalConnections emptylc = new LocalConnections() { Action = ActionType.FullUpdate };
        /// <summary>
        /// Call store that GetCallsFullState queries for the current calls of a set of member IDs.
        /// </summary>
        private Groups MyCallStorage { get; }
        /// <summary>
        /// Snapshots the configuration group and notifies clients as a side effect. Members get
        /// their group membership through TakeDistributionInfo, presence recipients get the group,
        /// and call recipients get the calls of call-shown members. It also overwrites the static
        /// rights dictionary.
        /// </summary>
        public Group(SOLLAVEX.Configuration.Group grp, Groups callStorage)
        {

            Action = ActionType.FullUpdate;
            Id = grp.ID;
            Name = GroupExtensions.GetDisplayName(grp);
            Members = new GroupMembers(grp.GroupMembers);
            Language = grp.GetPropertyValue("LANGUAGE_OVERRIDE");
            CurrentGroupHours = (GroupHoursMode)grp.CurrentGroupHours;
            // The stored expiry is read as an unspecified-kind time in the group's zone and
            // converted to UTC. Example: 10:00
            // in a zone at UTC+2 becomes 08:00 UTC.
            OverrideExpiresAt = TimeZoneInfo.ConvertTime(System.DateTime.SpecifyKind(grp.OverrideExpiresAt, DateTimeKind.Unspecified), grp.GetTimeZoneInfo(), TimeZoneInfo.Utc);
            OpenedHoursOperator = new ForwardDestination(grp.OpenedHoursOperator);
            ClosedHoursOperator = new ForwardDestination(grp.ClosedHoursOperator);
            BreakTimeOperator = new ForwardDestination(grp.BreakTimeOperator);
            CustomOperator = new ForwardDestination(grp.CustomOperator);
            OpenedHoursPrompt = grp.OpenedHoursPrompt;
            ClosedHoursPrompt = grp.ClosedHoursPrompt;
            BreakTimePrompt = grp.BreakTimePrompt;
            CustomPrompt = grp.CustomPrompt;
            DisableOpenedHoursPrompt = grp.DisableOpenedHoursPrompt;
            DisableClosedHoursPrompt = grp.DisableClosedHoursPrompt;
            DisableBreakTimePrompt = grp.DisableBreakTimePrompt;
            DisableCustomPrompt = grp.DisableCustomPrompt;
            AllowCallService = grp.AllowCallService;
            MyCallStorage = callStorage;
            // Must run before the lists below are built, because its out parameters fill the IVR
            // and parking fields directly. allmembers starts empty, so unless the group has no
            // members every member counts as new and is sent its UpdateGroupId result. rightsCheck
            // is false because that pass already reaches every member.
            TakeDistributionInfo(false, grp, false, out int[] removeFromDistribution, out int[] cansee, out int[] canseecalls, out int[] cannotsee, out Dictionary<int, SOLLAVEX.Configuration.GroupMember> shown, out Dictionary<int, SOLLAVEX.Configuration.GroupMember> callsShown, out ivrDistributionList, out parkingDistributionList, out groupIVRs, out groupParkings, out groupOwnedIVRs, out groupOwnedParkings);
            shownList = new HashSet<int>(shown.Keys);
            callShownList = new HashSet<int>(callsShown.Keys);
            // Call viewers are the members in bucket 2 of TakeDistributionInfo, those allowed to
            // see both members and calls.
            callDistributionList = new HashSet<int>(canseecalls ?? Array.Empty<int>());
            // Each role's rights data is parsed. Parse failures become Invalid descriptors and are
            // filtered out before the result is keyed by role name. ToDictionary throws if two
            // valid descriptors share a role name.
            lastRightsDecriptors = grp.Roles.Select(x =>
            {
                SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor descriptor;
                if (!SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor.TryParse(x.RightsData, out descriptor))
                    return new SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor() { Invalid = true };
                return descriptor;
            }).Where(x => !x.Invalid).ToDictionary(x => x.rolename, x => x);
            // Assigns lastVisibility and picks the presence list in one step. GLOBALPRESENCE
            // covers the viewing members plus every extension in the system except non-viewing
            // members. Example: members 10 and 11 can see, 12 cannot, and the extensions are 10,
            // 11, 12 and 20, which gives {10, 11, 20}. INVISIBLE covers nobody, and PRESENCE
            // covers the viewing members only.
            switch (lastVisibility = GetCurrentVisibility(grp))
            {
                case VisibilityType.GLOBALPRESENCE:
                    distributionList = new HashSet<int>((cansee ?? Array.Empty<int>()).Union((from x in SOLLAVEX.Configuration.PhoneSystem.Root.GetAll<SOLLAVEX.Configuration.Extension>() select x.ID).Where(x => !((cannotsee == null) ? false : cannotsee.Contains(x)))));
                    break;
                case VisibilityType.INVISIBLE:
                    distributionList = new HashSet<int>();
                    break;
                case VisibilityType.PRESENCE:
                    distributionList = new HashSet<int>(cansee ?? Array.Empty<int>());
                    break;
            }
            if (Log.IsEnabled(LogLevel.Trace))
                Log.LogTrace("Group.{Id}.'{Name}'.distributionList={Data}", Id, Name, string.Join(",", distributionList));
            // Only recipients with an entry in ClientManager.clientsHashes become active, and the
            // notifications below go only to active sets.
            activeClients = new HashSet<int>(distributionList.Intersect(ClientManager.clientsHashes.Keys));
            if (Log.IsEnabled(LogLevel.Trace))
                Log.LogTrace("Group.{Id}.'{Name}'.activeClients={Data}", Id, Name, string.Join(",", activeClients));
            activeCallsClients = new HashSet<int>(callDistributionList.Intersect(ClientManager.clientsHashes.Keys));
            // Sends this group as an Updated item to presence recipients. Call details go in a
            // separate message, so presence-only clients never receive them.
            ClientManager.NotifyClients(activeClients, Groups.MakeUpdate(ActionType.Updated, [this]), null);
            // A message carrying only the Id and members: the current call state of each
            // call-shown member, sent only to call recipients.
            var grpCalls = new Group() { Action = ActionType.Updated, Id = Id, Members = new MyPhone.Notifications.GroupMembers() { Action = ActionType.Updated } };
            MakeUpdate(grpCalls, MyCallStorage.GetCallsFullState(callShownList.ToArray()));
            ClientManager.NotifyClients(activeCallsClients, Groups.MakeUpdate(ActionType.Updated, [grpCalls]), null);

            // IVR and parking recipients are the members holding allowIVR or allowParking who have
            // an entry in clientsHashes.
            ivrActiveClients = new HashSet<int>(ivrDistributionList.Intersect(ClientManager.clientsHashes.Keys));
            parkingActiveClients = new HashSet<int>(parkingDistributionList.Intersect(ClientManager.clientsHashes.Keys));
        }
        /// <summary>
        /// Delegates to the member collection; no group-level set is touched.
        /// </summary>
        public void BuildList()
        {
            Members.BuildList();
        }
        /// <summary>
        /// Returns null for a group without an Id. Otherwise SyncProps2 copies this instance's
        /// current properties and members into fullUpdate and returns a delta of what differed, or
        /// null if fullUpdate already matched. Action is left unset on the copy, so SyncProps2
        /// never changes the delta's action here.
        /// </summary>
        public Group CompareAndUpdate(Group fullUpdate)
        {
            if (!Id.HasValue)
                return null;
            return SyncProps2(fullUpdate, new Group()
            {
                Name = this.Name,
                Members = this.Members,
                Language = this.Language,
                CurrentGroupHours = this.CurrentGroupHours,
                OverrideExpiresAt = this.OverrideExpiresAt,
                OpenedHoursOperator = this.OpenedHoursOperator,
                ClosedHoursOperator = this.ClosedHoursOperator,
                BreakTimeOperator = this.BreakTimeOperator,
                CustomOperator = this.CustomOperator,
                OpenedHoursPrompt = this.OpenedHoursPrompt,
                ClosedHoursPrompt = this.ClosedHoursPrompt,
                BreakTimePrompt = this.BreakTimePrompt,
                CustomPrompt = this.CustomPrompt,
                DisableOpenedHoursPrompt = this.DisableOpenedHoursPrompt,
                DisableClosedHoursPrompt = this.DisableClosedHoursPrompt,
                DisableBreakTimePrompt = this.DisableBreakTimePrompt,
                DisableCustomPrompt = this.DisableCustomPrompt,
                AllowCallService = this.AllowCallService,
            }, Id.Value);
        }
        /// <summary>
        /// User IDs that may see the group's presence. DistributeUpdate replaces it on change and
        /// briefly uses the old set to hold the symmetric difference.
        /// </summary>
        private HashSet<int> distributionList = new HashSet<int>();
        /// <summary>
        /// User IDs allowed to see members' calls; after each DistributeUpdate it equals the
        /// members in bucket 2.
        /// </summary>
        private HashSet<int> callDistributionList = new HashSet<int>();
        /// <summary>
        /// IDs of members shown inside the group (GroupMembers.IsShown); DistributeUpdate diffs it
        /// to find members that appeared or disappeared.
        /// </summary>
        private HashSet<int> shownList = new HashSet<int>();
        /// <summary>
        /// Shown member IDs whose showMyCalls right is set; only these members' calls are sent to
        /// call recipients.
        /// </summary>
        private HashSet<int> callShownList = new HashSet<int>();
        /// <summary>
        /// The part of distributionList that has entries in ClientManager.clientsHashes and so
        /// receives presence updates. VerifyDistribution and DistributeUpdate keep it in step.
        /// </summary>
        private readonly HashSet<int> activeClients = new HashSet<int>();
        /// <summary>
        /// Call recipients that have entries in clientsHashes. VerifyDistribution adds a client
        /// only if it is also in distributionList.
        /// </summary>
        private readonly HashSet<int> activeCallsClients = new HashSet<int>();
        /// <summary>
        /// Every member ID sorted by TakeDistributionInfo, viewing or not. It is used to detect
        /// membership changes and, under global presence, to skip DNs that are members.
        /// </summary>
        private readonly HashSet<int> allmembers = new HashSet<int>();
        /// <summary>
        /// Visible IVRs: IVRs that belong to no group, plus IVRs that are members of this group.
        /// </summary>
        private HashSet<int> groupIVRs = new HashSet<int>();
        /// <summary>
        /// Visible parkings: parking extensions that belong to no group, plus those that are
        /// members of this group.
        /// </summary>
        private HashSet<int> groupParkings = new HashSet<int>();
        /// <summary>
        /// IVRs that are members of this group; DistributeUpdate reports the additions and removals
        /// as a symmetric difference.
        /// </summary>
        private HashSet<int> groupOwnedIVRs = new HashSet<int>();
        /// <summary>
        /// Parking extensions that are members of this group; changes are reported the same way as
        /// for owned IVRs.
        /// </summary>
        private HashSet<int> groupOwnedParkings = new HashSet<int>();

        /// <summary>
        /// Members holding the allowIVR right, who receive IVR updates.
        /// </summary>
        private HashSet<int> ivrDistributionList = new HashSet<int>();
        /// <summary>
        /// IVR recipients that have entries in clientsHashes.
        /// </summary>
        private HashSet<int> ivrActiveClients = new HashSet<int>();
        /// <summary>
        /// Parking recipients that have entries in clientsHashes.
        /// </summary>
        private HashSet<int> parkingActiveClients = new HashSet<int>();
        /// <summary>
        /// Members holding the allowParking right, who receive parking updates.
        /// </summary>
        private HashSet<int> parkingDistributionList = new HashSet<int>();
        /// <summary>
        /// Called when a client with this user ID becomes active or inactive. The presence and call
        /// sets change only when the ID is in distributionList. The IVR and parking sets are
        /// handled by UpdateActivity regardless of the presence list. Repeating a call with the
        /// same state changes nothing, because each add or remove is guarded.
        /// </summary>
        public void VerifyDistribution(int clientHash, bool active)
        {

            if (distributionList.Contains(clientHash))
            {
                Log.LogTrace("Group.{Id}.'{Name}'.distributionList contains {Hash}. active={Value}", Id, Name, clientHash, active);
                if (active)
                {
                    if (!activeClients.Contains(clientHash))
                    {
                        Log.LogTrace("Group.{Id}.'{Name}' has added active client for DN.{Hash}", Id, Name, clientHash);
                        activeClients.Add(clientHash);
                    }
                    // Call rights take effect only for clients already entitled to presence,
                    // because this check is nested inside the presence branch.
                    if (callDistributionList.Contains(clientHash))
                    {
                        if (!activeCallsClients.Contains(clientHash))
                        {
                            Log.LogTrace("Group.{Id}.'{Name}' has added active call client for DN.{Hash}", Id, Name, clientHash);
                            activeCallsClients.Add(clientHash);
                        }
                    }
                }
                else
                {
                    // Deactivation clears the call entry too, without consulting
                    // callDistributionList.
                    if (activeClients.Contains(clientHash))
                    {
                        Log.LogTrace("Group.{Id}.'{Name}' has removed active client for DN.{Hash}", Id, Name, clientHash);
                        activeClients.Remove(clientHash);
                    }
                    if (activeCallsClients.Contains(clientHash))
                    {
                        Log.LogTrace("Group.{Id}.'{Name}' has removed active call client for DN.{Hash}", Id, Name, clientHash);
                        activeCallsClients.Remove(clientHash);
                    }
                }
            }
            UpdateActivity($"Group.{Id}.'{Name}'.IVRs", clientHash, active, ivrDistributionList, ivrActiveClients);
            UpdateActivity($"Group.{Id}.'{Name}'.Parkings", clientHash, active, parkingDistributionList, parkingActiveClients);
        }

        /// <summary>
        /// Adds or removes the client in one entity's active set. A client outside
        /// entityDistributionList is ignored; inside it, active adds and inactive removes.
        /// EntityName only labels the log line.
        /// </summary>
        private static void UpdateActivity(string EntityName, int clientHash, bool active, HashSet<int> entityDistributionList, HashSet<int> entityActiveClients)
        {
            if (entityDistributionList.Contains(clientHash))
            {
                if (active)
                {
                    if (!entityActiveClients.Contains(clientHash))
                    {
                        Log.LogTrace("{EntityName} has added active client for DN.{ClientHash}", EntityName, clientHash);
                        entityActiveClients.Add(clientHash);
                    }
                }
                else
                {
                    if (entityActiveClients.Contains(clientHash))
                    {
                        Log.LogTrace("{EntityName} has removed active client for DN.{ClientHash}", EntityName, clientHash);
                        entityActiveClients.Remove(clientHash);
                    }
                }
            }
        }

        /// <summary>
        /// These getters return the live sets, not copies. DistributeUpdate replaces several of
        /// them, including shownList, callShownList and the IVR and parking sets, so a reference
        /// kept from an earlier call may no longer be the set in use.
        /// </summary>
        public HashSet<int> Shown
        { get { return shownList; } }
        public HashSet<int> Receivers
        { get { return activeClients; } }
        public HashSet<int> CallsShown
        { get { return callShownList; } }
        public HashSet<int> CallsReceivers
        { get { return activeCallsClients; } }
        public HashSet<int> IvrReceivers
        { get { return ivrActiveClients; } }
        public HashSet<int> ParkingReceivers
        { get { return parkingActiveClients; } }
        public HashSet<int> IVRs
        { get { return groupIVRs; } }
        public HashSet<int> Parkings
        { get { return groupParkings; } }
        public HashSet<int> OwnedIVRs
        { get { return groupOwnedIVRs; } }
        public HashSet<int> OwnedParkings
        { get { return groupOwnedParkings; } }
        /// <summary>
        /// Keeps the global-presence list in step with DNs created, changed or deleted elsewhere in
        /// the system. It does nothing for other visibilities or for DNs that are members, whose
        /// place DistributeUpdate decides from their rights. Deletion drops the ID from the list
        /// and the active set. Any other operation adds a DN that is not yet listed and, if the DN
        /// has client entries, activates it and sends it the full group.
        /// </summary>
        public void VerifyGlobalDistribution(MyPhoneServer.Operation op, SOLLAVEX.Configuration.DN dn)
        {

            if (lastVisibility == VisibilityType.GLOBALPRESENCE)
            {
                if (!allmembers.Contains(dn.ID))
                {
                    if (op == Operation.Deleted)
                    {
                        //distributionList remove
                        Log.LogTrace("Global presence Group.{Id}.'{Name}' has removed client for DN.{DnId}.{DnNumber}", Id, Name, dn.ID, dn.Number);
                        if (distributionList.Remove(dn.ID))
                            activeClients.Remove(dn.ID);
                    }
                    else if (!distributionList.Contains(dn.ID))
                    {
                        //distributionList add
                        Log.LogTrace("Group.{Id}.'{Name}' adding DN.{DnId} to distributionList", Id, Name, dn.ID);
                        distributionList.Add(dn.ID);

                        // A clientsHashes entry with zero clients does not count, so such a DN is
                        // listed but not activated here.
                        if (ClientManager.clientsHashes.TryGetValue(dn.ID, out var clients) && clients.Count != 0)
                        {
                            Log.LogTrace("Global presence Group.{Id}.'{Name}' has added client for DN.{DnId}.{DnNumber}", Id, Name, dn.ID, dn.Number);
                            activeClients.Add(dn.ID);
                            var upd = new Groups() { Action = ActionType.Updated, FromLocalPbx = true, IsAllowed = true, IsConnected = true };
                            upd.Items.Add(GetFullUpdate());
                            ClientManager.NotifyClients([dn.ID], upd, null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sorts the configuration group's members and, as a side effect, syncs allmembers and each
        /// member's group membership. It outputs call viewers, presence viewers (call viewers
        /// included), non-viewers, shown and call-shown members, IVR and parking right holders, and
        /// visible and owned IVRs and parkings. With rightsCheck set, every remaining member is
        /// sent its group data again. With needRemoveFromDistribution set, removed bridges come
        /// back in removeFromDistribution.
        /// </summary>
        private void TakeDistributionInfo(bool rightsCheck, SOLLAVEX.Configuration.Group grp, bool needRemoveFromDistribution, out int[] removeFromDistribution, out int[] cansee, out int[] canseecalls, out int[] cannotsee, out Dictionary<int, SOLLAVEX.Configuration.GroupMember> shown, out Dictionary<int, SOLLAVEX.Configuration.GroupMember> callsShown, out HashSet<int> allowIVR, out HashSet<int> allowParking, out HashSet<int> distributedIvr, out HashSet<int> distributedParking, out HashSet<int> ownedIvrs, out HashSet<int> ownedParking)
        {
            var mbrs = grp.GroupMembers;
            // Each member gets a bucket. Bucket 2 is an Extension with both canSeeGroupMembers and
            // canSeeGroupCalls. Bucket 1 is a viewing Extension without call rights, or a viewing
            // ExternalLine with REMOTEPBX_PUBLISH "1" while all features are licensed; call rights
            // are ignored for lines. Bucket 0 is everything else. Buckets hold DNRef IDs, and an
            // empty bucket has no key, hence the TryGetValue fallbacks below.
            var disp = mbrs.GroupBy(x =>
            {
                var cc = x.CumulativeRights;
                if (cc.canSeeGroupMembers.GetValueOrDefault() && ((x.DN is Extension) || ((x.DN is ExternalLine) && License.AllFeaturesEnabled && x.DN.GetPropertyValue("REMOTEPBX_PUBLISH") == "1")))
                {
                    cc = x.CumulativeRights;
                    if (cc.canSeeGroupCalls.GetValueOrDefault() && !(x.DN is ExternalLine))
                        return 2;
                    return 1;
                }
                return 0;
            }, x => x.DNRef.ID).ToDictionary(x => x.Key, x => x.ToArray());
            // IDs of members holding allowIVR, and below allowParking; these become the IVR and
            // parking recipient lists.
            allowIVR = new HashSet<int>(mbrs.Where(x =>
            {
                var cc = x.CumulativeRights;
                return cc.allowIVR.GetValueOrDefault();
            }).Select(x => x.DNRef.ID));
            allowParking = new HashSet<int>(mbrs.Where(x =>
            {
                var cc = x.CumulativeRights;
                return cc.allowParking.GetValueOrDefault();
            }).Select(x => x.DNRef.ID));
            var phSys = PhoneSystem.Root;
            // Owned IVRs are member DNs that are IVRs, keyed by DN.ID where the other sets use
            // DNRef.ID.
            ownedIvrs = new HashSet<int>(mbrs.Where(x => x.DN is IVR).Select(x => x.DN.ID));

            // IVRs belonging to no group are visible to every group; the IVRs this group owns are
            // added to them.
            distributedIvr = new HashSet<int>(phSys.GetAll<IVR>().Where(x => x.GroupMembership.Length == 0).Select(x => x.ID));
            distributedIvr.UnionWith(ownedIvrs);

            ownedParking = new HashSet<int>(mbrs.Where(x => x.DN is ParkExtension).Select(x => x.DN.ID));

            distributedParking = new HashSet<int>(phSys.GetAll<ParkExtension>().Where(x => x.GroupMembership.Length == 0).Select(x => x.ID));
            distributedParking.UnionWith(ownedParking);

            // Example: members 10 (bucket 2), 11 (bucket 1) and 12 (bucket 0) give canseecalls
            // [10], cansee [11, 10] and cannotsee [12]. cansee always includes the call viewers.
            disp.TryGetValue(2, out canseecalls);
            if (canseecalls == null)
                canseecalls = Array.Empty<int>();
            disp.TryGetValue(1, out cansee);
            cansee = [.. (cansee ?? Array.Empty<int>()), .. canseecalls];
            disp.TryGetValue(0, out cannotsee);
            if (cannotsee == null)
                cannotsee = Array.Empty<int>();
            // Shown members keyed by DN ID; ToDictionary throws if a DN appears twice among shown
            // members.
            shown = grp.GroupMembers.Where(GroupMembers.IsShown).ToDictionary(x => x.DNRef.ID, x => x);
            // Call-shown members are the shown members whose showMyCalls right is set.
            callsShown = shown.Where(x => x.Value.CumulativeRights.showMyCalls.GetValueOrDefault()).ToDictionary(x => x.Key, x => x.Value);
            removeFromDistribution = Array.Empty<int>();
            // Membership changed if allmembers differs from this sorting. Leaving IDs are removed,
            // members missing from allmembers get UpdateGroupId, the new IDs are merged in, and
            // the leavers get DeleteGroupId; each non-null result is sent to its extension.
            // Example: allmembers {10, 11, 12} and current members 11, 12 and 13: 10 is removed
            // and 13 gets its update.
            if (!(allmembers.SetEquals(cansee.Concat(cannotsee))))
            {
                var toremove = new HashSet<int>(allmembers.Except(cansee.Concat(cannotsee)));
                allmembers.ExceptWith(toremove);
                foreach (var m in (from x in mbrs where !allmembers.Contains(x.DNRef.ID) select new { number = x.DNRef.Number, upd = ClientManager.UpdateGroupId(x) }).Where(x => x.upd != null))
                    ClientManager.NotifyClient(m.upd.Id.Value, m.upd, null);

                allmembers.UnionWith(cansee.Concat(cannotsee));
                var revert = new HashSet<int>();
                foreach (var ext in (from x in (from x in toremove select ClientManager.DeleteGroupId(x, Id)) where x != null select x))
                {
                    Log.LogTrace("Removed GroupId for Extension (ID={Id})\n{MyGroups}", ext.Id, ext.MyGroups);
                    ClientManager.NotifyClient(ext.Id.Value, ext, null);
                    // revert collects the IDs whose DeleteGroupId produced an update; they are
                    // excluded from the bridge lookup below.
                    revert.Add(ext.Id.Value);
                }
                // The leavers for which DeleteGroupId returned nothing are looked up through
                // GetOnly. The IDs the disposer yields are logged as bridges and returned in
                // removeFromDistribution, so patched global presence can drop them.
                if (needRemoveFromDistribution)
                {
                    toremove.ExceptWith(revert);
                    using (var disp2 = PhoneSystem.Root.GetOnly<DN>(toremove.ToArray()).GetDisposer(x => x is ExternalLine))
                    {
                        foreach (var b in disp2)
                        {
                            Log.LogTrace("Bridge {BridgeNumber} (ID={Id}) has been removed from '{Name}' public distribution list", b.Number, b.ID, grp.Name);

                            removeFromDistribution = (from x in disp2 select x.ID).ToArray();
                        }
                    }
                }
            }
            // After a rights change, every current member is sent its UpdateGroupId result again,
            // including members already notified above.
            if (rightsCheck)
            {
                foreach (var m in (from x in mbrs where allmembers.Contains(x.DNRef.ID) select new { number = x.DNRef.Number, upd = ClientManager.UpdateGroupId(x) }).Where(x => x.upd != null))
                    ClientManager.NotifyClient(m.upd.Id.Value, m.upd, null);
            }
        }
        /// <summary>
        /// Applies a configuration change to the stored state and notifies clients. Rights are
        /// compared first because TakeDistributionInfo needs rightsChanged, and deletion returns
        /// early. IVR and parking deltas come next and leave through the out sets, which hold the
        /// IDs added or removed. Then the presence and call lists are rebuilt and diffed, and
        /// messages go out as property deltas, member changes, full updates for new viewers, and
        /// deletions or cleared calls for lost ones.
        /// </summary>
        public void DistributeUpdate(MyPhoneServer.Operation op, SOLLAVEX.Configuration.Group grp, out HashSet<int> ivrChanged, out HashSet<int> parkingChanged, out HashSet<int> groupOwnedIVRChanged, out HashSet<int> groupOwnedParkingChanged)
        {


            var permissions = grp.Roles.Select(x =>
            {
                SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor descriptor;
                if (!SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor.TryParse(x.RightsData, out descriptor))
                    return new SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor() { Invalid = true };
                return descriptor;
            }).Where(x => !x.Invalid).ToDictionary(x => x.rolename, x => x);

            // True when the group is deleted, when nothing was stored yet, or when any current
            // role is missing from the stored descriptors or differs from its stored one. The
            // stored dictionary is replaced only in that case.
            var rightsChanged = (op == Operation.Deleted) || (lastRightsDecriptors == null) || (!permissions.All(x => lastRightsDecriptors.TryGetValue(x.Key, out var oldDescriptor) && oldDescriptor.Equals(x.Value)));

            if (rightsChanged)
                lastRightsDecriptors = permissions;

            var visibility = GetCurrentVisibility(grp);
            VisibilityType vis = visibility;
            // Deleting a visible group removes its group ID from every member and sends Deleted to
            // presence recipients. The out sets are the full current lists, so callers treat every
            // entry as changed. Deleting an invisible group falls through to the normal path.
            if (op == Operation.Deleted && lastVisibility != VisibilityType.INVISIBLE)
            {
                foreach (var member in from x in allmembers select MyPhoneServer.Common.ClientManager.DeleteGroupId(x, Id) into xz where xz != null select xz)
                {
                    ClientManager.NotifyClient(member.Id.Value, member);
                }
                var upd = new Groups() { Action = ActionType.Updated, FromLocalPbx = true, IsAllowed = true, IsConnected = true };
                upd.Items.Add(new Group() { Id = this.Id, Action = ActionType.Deleted });
                ClientManager.NotifyClients(this.activeClients, upd);

                ivrChanged = ivrDistributionList;
                parkingChanged = parkingDistributionList;
                groupOwnedIVRChanged = groupOwnedIVRs;
                groupOwnedParkingChanged = groupOwnedParkings;
                return;
            }
            bool visChanged = vis != lastVisibility;
            var newDistributionList = new HashSet<int>();
            // needRemoveFromDistribution is set only when the group stays in global presence. That
            // is the one case where the old list is patched rather than rebuilt, so it needs the
            // IDs of removed bridges.
            TakeDistributionInfo(rightsChanged, grp, !visChanged && lastVisibility == VisibilityType.GLOBALPRESENCE, out int[] removeFromDistribution, out int[] cansee, out int[] canseecalls, out int[] cannotsee, out Dictionary<int, SOLLAVEX.Configuration.GroupMember> newShown, out Dictionary<int, SOLLAVEX.Configuration.GroupMember> callsShown, out HashSet<int> newIvrDistributionList, out HashSet<int> newParkingDistributionList, out HashSet<int> newdistributedIVRs, out HashSet<int> newdistributedParkings, out HashSet<int> ownedIvrs, out HashSet<int> ownedParking);

            // Compares old and new IVR right holders. ivrChanged reuses the old set, turned into
            // the symmetric difference, before the field is replaced. Example: old {10, 11} and
            // new {11, 12} give ivrChanged {10, 12}. The active IVR clients are recomputed from
            // clientsHashes rather than patched.
            if (!ivrDistributionList.SetEquals(newIvrDistributionList))
            {
                ivrChanged = ivrDistributionList;
                ivrChanged.SymmetricExceptWith(newIvrDistributionList);
                ivrDistributionList = newIvrDistributionList;
                ivrActiveClients = new HashSet<int>(ivrDistributionList.Where(ClientManager.clientsHashes.ContainsKey));
            }
            else
                ivrChanged = new HashSet<int>();
            // Visible IVRs are replaced when they differ, without reporting a delta.
            if (!newdistributedIVRs.SetEquals(this.groupIVRs))
                this.groupIVRs = newdistributedIVRs;

            // Owned IVRs use the same symmetric-difference step as ivrChanged, so the out set
            // lists IVRs that joined or left the group.
            if (!ownedIvrs.SetEquals(this.groupOwnedIVRs))
            {
                groupOwnedIVRChanged = groupOwnedIVRs;
                groupOwnedIVRChanged.SymmetricExceptWith(ownedIvrs);
                this.groupOwnedIVRs = ownedIvrs;
            }
            else
                groupOwnedIVRChanged = new HashSet<int>();

            // Visible parkings are replaced when they differ, without reporting a delta.
            if (!newdistributedParkings.SetEquals(this.groupParkings))
                this.groupParkings = newdistributedParkings;

            // Owned parkings report joins and leaves as a symmetric difference, like owned IVRs.
            if (!ownedParking.SetEquals(this.groupOwnedParkings))
            {
                groupOwnedParkingChanged = groupOwnedParkings;
                groupOwnedParkingChanged.SymmetricExceptWith(ownedParking);
                this.groupOwnedParkings = ownedParking;
            }
            else
                groupOwnedParkingChanged = new HashSet<int>();

            // Parking right holders follow the IVR pattern: parkingChanged is the symmetric
            // difference of old and new, and parkingActiveClients is rebuilt from clientsHashes.
            if (!parkingDistributionList.SetEquals(newParkingDistributionList))
            {
                parkingChanged = parkingDistributionList;
                parkingChanged.SymmetricExceptWith(newParkingDistributionList);
                parkingDistributionList = newParkingDistributionList;
                parkingActiveClients = new HashSet<int>(parkingDistributionList.Where(ClientManager.clientsHashes.ContainsKey));
            }
            else
                parkingChanged = new HashSet<int>();

            // A visibility change rebuilds the presence list from scratch, as the constructor
            // does, and records the new visibility. Without a change, global presence is patched
            // instead.
            if (visChanged)
            {
                switch (vis)
                {
                    case VisibilityType.GLOBALPRESENCE:
                        newDistributionList = new HashSet<int>((cansee ?? Array.Empty<int>()).Union(SOLLAVEX.Configuration.PhoneSystem.Root.GetAll<SOLLAVEX.Configuration.Extension>().Where(x => !((cannotsee == null) ? false : cannotsee.Contains(x.ID))).Select(x => x.ID)));
                        break;
                    case VisibilityType.INVISIBLE:
                        newDistributionList = new HashSet<int>();
                        break;
                    case VisibilityType.PRESENCE:
                        newDistributionList = new HashSet<int>(cansee ?? Array.Empty<int>());
                        break;
                }
                lastVisibility = vis;
            }
            else
            {
                switch (lastVisibility)
                {
                    // Unchanged global presence keeps the old list, adds all current members, then
                    // drops removed bridges and members without view rights. Example: old {10, 11,
                    // 13, 20}, allmembers {10, 11, 12, 14}, cannotsee {12} and
                    // removeFromDistribution {13} give {10, 11, 14, 20}.
                    case VisibilityType.GLOBALPRESENCE:
                        newDistributionList = new HashSet<int>(distributionList.Union(allmembers));
                        newDistributionList.ExceptWith(removeFromDistribution);
                        newDistributionList.ExceptWith(cannotsee ?? Array.Empty<int>());
                        break;
                    case VisibilityType.INVISIBLE:
                        newDistributionList = new HashSet<int>();
                        break;
                    case VisibilityType.PRESENCE:
                        newDistributionList = new HashSet<int>(cansee ?? Array.Empty<int>());
                        break;
                }
            }
            // The call list is always rebuilt from the call viewers, whatever the visibility.
            var newDistributionList2 = new HashSet<int>(canseecalls ?? Array.Empty<int>());

            var anyDistributionListUpd = !distributionList.SetEquals(newDistributionList);
            var anyDistributionListCallsUpd = !callDistributionList.SetEquals(newDistributionList2);
            var anyShownListUpd = !shownList.SetEquals(newShown.Keys);
            var anyShownCallsListUpd = !callShownList.SetEquals(callsShown.Keys);



            // Current configuration values, compared one by one with the stored ones. The expiry
            // is converted to UTC using the group's own time zone.
            var resname = GroupExtensions.GetDisplayName(grp);
            var reslang = grp.GetPropertyValue("LANGUAGE_OVERRIDE");
            var resCHours = ((int)grp.CurrentGroupHours);
            var resOverrideExpiresAt = TimeZoneInfo.ConvertTime(System.DateTime.SpecifyKind(grp.OverrideExpiresAt, DateTimeKind.Unspecified), grp.GetTimeZoneInfo(), TimeZoneInfo.Utc);
            var resOpenedHrsOp = new ForwardDestination(grp.OpenedHoursOperator);
            var resClosedHrsOp = new ForwardDestination(grp.ClosedHoursOperator);
            var resBreakTimOp = new ForwardDestination(grp.BreakTimeOperator);
            var resCustOp = new ForwardDestination(grp.CustomOperator);
            var resOpenedHrsPrmpt = grp.OpenedHoursPrompt;
            var resbreaktimePromt = grp.BreakTimePrompt;
            var resClosedHrsPrompt = grp.ClosedHoursPrompt;
            var rcescustomprompt = grp.CustomPrompt;

            var propsUnchanged = resname == Name && reslang == Language && resCHours == (int)CurrentGroupHours.GetValueOrDefault() && resOverrideExpiresAt == OverrideExpiresAt && resOpenedHrsOp.Equals(OpenedHoursOperator) && resClosedHrsOp.Equals(ClosedHoursOperator) && resBreakTimOp.Equals(BreakTimeOperator) && resCustOp.Equals(CustomOperator) && resOpenedHrsPrmpt == OpenedHoursPrompt && resClosedHrsPrompt == ClosedHoursPrompt && resbreaktimePromt == BreakTimePrompt && rcescustomprompt == CustomPrompt && grp.DisableOpenedHoursPrompt == DisableOpenedHoursPrompt && grp.DisableClosedHoursPrompt == DisableClosedHoursPrompt && grp.DisableBreakTimePrompt == DisableBreakTimePrompt && grp.DisableCustomPrompt == DisableCustomPrompt && grp.AllowCallService == AllowCallService;

            // When no list changed, only properties can differ. The fields that differ are sent to
            // presence recipients, each stored value is updated as it is copied, and the method
            // returns. If the properties are equal too, nothing is sent.
            if (!anyShownListUpd && !anyDistributionListUpd && !visChanged && !anyDistributionListCallsUpd && !anyShownCallsListUpd)
            {
                if (propsUnchanged)
                    return;
                var upd_props = new Groups() { Action = ActionType.Updated, FromLocalPbx = true, IsAllowed = true, IsConnected = true };
                Group grp_props = new Group() { Action = ActionType.Updated, Id = this.Id, Members = new MyPhone.Notifications.GroupMembers() { Action = ActionType.Updated } };

                if (Name != resname)
                    grp_props.Name = Name = resname;

                if (Language != reslang)
                    grp_props.Language = Language = reslang;
                if ((int)CurrentGroupHours.GetValueOrDefault() != resCHours)
                    grp_props.CurrentGroupHours = CurrentGroupHours = ((GroupHoursMode)resCHours);
                if (OverrideExpiresAt != resOverrideExpiresAt)
                    grp_props.OverrideExpiresAt = OverrideExpiresAt = resOverrideExpiresAt;
                if (!OpenedHoursOperator.Equals(resOpenedHrsOp))
                    grp_props.OpenedHoursOperator = OpenedHoursOperator = resOpenedHrsOp;
                if (!ClosedHoursOperator.Equals(resClosedHrsOp))
                    grp_props.ClosedHoursOperator = ClosedHoursOperator = resClosedHrsOp;
                if (!BreakTimeOperator.Equals(resBreakTimOp))
                    grp_props.BreakTimeOperator = BreakTimeOperator = resBreakTimOp;
                if (!CustomOperator.Equals(resCustOp))
                    grp_props.CustomOperator = CustomOperator = resCustOp;
                if (resOpenedHrsPrmpt != OpenedHoursPrompt)
                    grp_props.OpenedHoursPrompt = OpenedHoursPrompt = resOpenedHrsPrmpt;
                if (resClosedHrsPrompt != ClosedHoursPrompt)
                    grp_props.ClosedHoursPrompt = ClosedHoursPrompt = resClosedHrsPrompt;
                if (resbreaktimePromt != BreakTimePrompt)
                    grp_props.BreakTimePrompt = BreakTimePrompt = resbreaktimePromt;
                if (rcescustomprompt != CustomPrompt)
                    grp_props.CustomPrompt = CustomPrompt = rcescustomprompt;
                if (grp.DisableOpenedHoursPrompt != DisableOpenedHoursPrompt)
                    grp_props.DisableOpenedHoursPrompt = DisableOpenedHoursPrompt = grp.DisableOpenedHoursPrompt;
                if (grp.DisableClosedHoursPrompt != DisableClosedHoursPrompt)
                    grp_props.DisableClosedHoursPrompt = DisableClosedHoursPrompt = grp.DisableClosedHoursPrompt;
                if (grp.DisableBreakTimePrompt != DisableBreakTimePrompt)
                    grp_props.DisableBreakTimePrompt = DisableBreakTimePrompt = grp.DisableBreakTimePrompt;
                if (grp.DisableCustomPrompt != DisableCustomPrompt)
                    grp_props.DisableCustomPrompt = DisableCustomPrompt = grp.DisableCustomPrompt;
                if (grp.AllowCallService != AllowCallService)
                    grp_props.AllowCallService = AllowCallService = grp.AllowCallService;

                // Members is set but carries no items, because membership is unchanged on this
                // path.
                MakeUpdate(grp_props, Array.Empty<GroupMember>());
                upd_props.Items.Add(grp_props);
                ClientManager.NotifyClients(activeClients, upd_props);
                return;
            }

            {
                // After SymmetricExceptWith, the swap leaves distributionList holding the new list
                // and newDistributionList holding only the changed IDs. Example: old {1, 2, 3} and
                // new {2, 3, 4} give changed IDs {1, 4}; 1 leaves activeClients, and 4 joins if it
                // has an entry in clientsHashes.
                if (anyDistributionListUpd)
                {
                    distributionList.SymmetricExceptWith(newDistributionList);
                    var oldlist = distributionList;
                    var newlist = newDistributionList;
                    newDistributionList = oldlist;
                    distributionList = newlist;
                    if (Log.IsEnabled(LogLevel.Trace))
                        Log.LogTrace("Group.{Id}.'{Name}'.distributionList={Data}", Id, Name, string.Join(",", distributionList));
                    // Changed IDs outside the new list are the removed viewers; changed IDs inside
                    // it are the added ones.
                    activeClients.ExceptWith(newDistributionList.Except(distributionList));
                    activeClients.UnionWith(newDistributionList.Intersect(distributionList).Intersect(ClientManager.clientsHashes.Keys));
                    if (Log.IsEnabled(LogLevel.Trace))
                        Log.LogTrace("Group.{Id}.'{Name}'.activeClients={Data}", Id, Name, string.Join(",", activeClients));
                }

                var upd_from_all_group = new Groups() { Action = ActionType.Updated, FromLocalPbx = true, IsAllowed = true, IsConnected = true };


                // Runs when shown members or properties changed. shownList becomes the symmetric
                // difference, so only members that appeared or disappeared are processed; if only
                // properties changed, no member items are sent.
                if (anyShownListUpd || !propsUnchanged)
                {


                    shownList.SymmetricExceptWith(newShown.Keys);
                    // A lazy query that MakeUpdate runs below. An ID that is now shown builds a
                    // new member from its Extension, stores it in TheList and Items, and is sent.
                    // A non-Extension is skipped, and a failed build is skipped and logged. An ID
                    // no longer shown is dropped from TheList and Items and sent as Deleted.
                    // Enumerating the query twice would repeat these changes.
                    var removedMembers = from x in shownList
                                         let x1 = (newShown.TryGetValue(x, out var theMbr) ? new Func<GroupMember>(() =>
                                         {
                                             if (!(theMbr.DN is Extension DN))
                                                 return null;
                                             GroupMember member;
                                             try
                                             {
                                                 var me = new MyPhone.Notifications.GroupMember(DN);
                                                 member = me;
                                                 this.Members.TheList[DN.ID] = me;
                                             }
                                             catch (Exception ex)
                                             {
                                                 Log.LogError("Failed to provide update for {Number} in group '{Name}'", DN?.Number, this.Name);
                                                 Log.LogException(ex);
                                                 member = null;
                                             }

                                             if (member == null)
                                                 return null;
                                             this.Members.Items.Add(member);
                                             return member;
                                         }) : new Func<GroupMember>(() =>
                                         {
                                             if (this.Members.TheList.TryGetValue(x, out var mbr))
                                                 this.Members.TheList.Remove(x);
                                             this.Members.Items.Remove(mbr);
                                             return new MyPhone.Notifications.GroupMember() { Action = ActionType.Deleted, Id = x };
                                         }))()
                                         where x1 != null
                                         select x1;
                    {
                        // Properties and member changes travel in one message. Stored properties
                        // are updated as they are copied, so the full update sent later to new
                        // viewers reflects them.
                        Group grp_with_removal = new Group() { Action = ActionType.Updated, Id = this.Id, Members = new MyPhone.Notifications.GroupMembers() { Action = ActionType.Updated } };

                        if (Name != resname)
                            grp_with_removal.Name = Name = resname;

                        if (Language != reslang)
                            grp_with_removal.Language = Language = reslang;
                        if ((int)CurrentGroupHours.GetValueOrDefault() != resCHours)
                            grp_with_removal.CurrentGroupHours = CurrentGroupHours = ((GroupHoursMode)resCHours);
                        if (OverrideExpiresAt != resOverrideExpiresAt)
                            grp_with_removal.OverrideExpiresAt = OverrideExpiresAt = resOverrideExpiresAt;
                        if (!OpenedHoursOperator.Equals(resOpenedHrsOp))
                            grp_with_removal.OpenedHoursOperator = OpenedHoursOperator = resOpenedHrsOp;
                        if (!ClosedHoursOperator.Equals(resClosedHrsOp))
                            grp_with_removal.ClosedHoursOperator = ClosedHoursOperator = resClosedHrsOp;
                        if (!BreakTimeOperator.Equals(resBreakTimOp))
                            grp_with_removal.BreakTimeOperator = BreakTimeOperator = resBreakTimOp;
                        if (!CustomOperator.Equals(resCustOp))
                            grp_with_removal.CustomOperator = CustomOperator = resCustOp;
                        if (resOpenedHrsPrmpt != OpenedHoursPrompt)
                            grp_with_removal.OpenedHoursPrompt = OpenedHoursPrompt = resOpenedHrsPrmpt;
                        if (resClosedHrsPrompt != ClosedHoursPrompt)
                            grp_with_removal.ClosedHoursPrompt = ClosedHoursPrompt = resClosedHrsPrompt;
                        if (resbreaktimePromt != BreakTimePrompt)
                            grp_with_removal.BreakTimePrompt = BreakTimePrompt = resbreaktimePromt;
                        if (rcescustomprompt != CustomPrompt)
                            grp_with_removal.CustomPrompt = CustomPrompt = rcescustomprompt;
                        if (grp.DisableOpenedHoursPrompt != DisableOpenedHoursPrompt)
                            grp_with_removal.DisableOpenedHoursPrompt = DisableOpenedHoursPrompt = grp.DisableOpenedHoursPrompt;
                        if (grp.DisableClosedHoursPrompt != DisableClosedHoursPrompt)
                            grp_with_removal.DisableClosedHoursPrompt = DisableClosedHoursPrompt = grp.DisableClosedHoursPrompt;
                        if (grp.DisableBreakTimePrompt != DisableBreakTimePrompt)
                            grp_with_removal.DisableBreakTimePrompt = DisableBreakTimePrompt = grp.DisableBreakTimePrompt;
                        if (grp.DisableCustomPrompt != DisableCustomPrompt)
                            grp_with_removal.DisableCustomPrompt = DisableCustomPrompt = grp.DisableCustomPrompt;
                        if (grp.AllowCallService != AllowCallService)
                            grp_with_removal.AllowCallService = AllowCallService = grp.AllowCallService;

                        MakeUpdate(grp_with_removal, removedMembers);

                        upd_from_all_group.Items.Add(grp_with_removal);
                        // Recipients exclude the changed IDs: newly added viewers get a full
                        // update below, and removed viewers have already left activeClients.
                        ClientManager.NotifyClients((anyDistributionListUpd ? activeClients.Except(newDistributionList) : activeClients), upd_from_all_group);
                        upd_from_all_group.Items.Clear();

                        // shownList goes back from the difference to the full new set.
                        shownList = new HashSet<int>(newShown.Keys);
                    }
                }

                // newDistributionList still holds the changed IDs. The active ones are new viewers
                // and get the full group. After the current list is removed from it, the rest are
                // lost viewers, and those with entries in clientsHashes are told the group is
                // deleted.
                if (anyDistributionListUpd)
                {
                    var subset = newDistributionList.Intersect(activeClients).ToArray();
                    if (subset.Any())
                    {
                        upd_from_all_group.Items.Add(GetFullUpdate());
                        ClientManager.NotifyClients(subset, upd_from_all_group);
                        upd_from_all_group.Items.Clear();
                    }
                    newDistributionList.ExceptWith(distributionList);
                    if (newDistributionList.Count != 0)
                    {
                        upd_from_all_group.Items.Add(new Group() { Action = ActionType.Deleted, Id = Id });
                        ClientManager.NotifyClients(newDistributionList.Except(activeClients).Intersect(ClientManager.clientsHashes.Keys), upd_from_all_group);
                        upd_from_all_group.Items.Clear();
                    }

                }

                // Same swap as for presence: callDistributionList becomes the new call viewers and
                // newDistributionList2 holds the changed IDs. Added IDs with entries in
                // clientsHashes join activeCallsClients, and removed ones leave it.
                if (anyDistributionListCallsUpd)
                {
                    callDistributionList.SymmetricExceptWith(newDistributionList2);
                    var oldlist = callDistributionList;
                    var newlist = newDistributionList2;
                    newDistributionList2 = oldlist;
                    callDistributionList = newlist;
                    activeCallsClients.ExceptWith(newDistributionList2.Except(callDistributionList));
                    activeCallsClients.UnionWith(newDistributionList2.Intersect(callDistributionList).Intersect(ClientManager.clientsHashes.Keys));
                }
                // callShownList becomes the members that started or stopped being call-shown,
                // limited to shown members. Members that started get their full call state;
                // members that stopped get an empty connections list. Recipients skip the changed
                // call viewers, which are handled below.
                if (anyShownCallsListUpd)
                {
                    callShownList.SymmetricExceptWith(callsShown.Keys);
                    callShownList.IntersectWith(shownList);
                    // Example: old call-shown {10, 11} and new {11, 12}, all of them shown: 12
                    // gets its calls and 10 gets emptylc.
                    var insertedCallsState = MyCallStorage.GetCallsFullState(callShownList.Intersect(callsShown.Keys).ToArray()).Union(from x in callShownList.Except(callsShown.Keys) select new GroupMember() { Action = ActionType.Updated, Id = x, Connections = Group.emptylc });
                    if (insertedCallsState.Any())
                    {
                        var exState = new Group() { Action = ActionType.Updated, Id = Id, Members = new MyPhone.Notifications.GroupMembers() { Action = ActionType.Updated } };
                        MakeUpdate(exState, insertedCallsState);
                        upd_from_all_group.Items.Add(exState);
                        ClientManager.NotifyClients((!anyDistributionListCallsUpd) ? activeCallsClients : activeCallsClients.Except(newDistributionList2), upd_from_all_group);
                        upd_from_all_group.Items.Clear();
                    }

                    // Restores callShownList to the full new set before the full call state below
                    // is built from it.
                    callShownList = new HashSet<int>(callsShown.Keys);
                }
                // New call viewers get the calls of all call-shown members. The changed IDs minus
                // the current call list are the lost call viewers. Those still seeing presence are
                // sent an empty connections list for every call-shown member, which clears calls
                // they may no longer see.
                if (anyDistributionListCallsUpd)
                {

                    var prifullmems = new Group() { Action = ActionType.Updated, Id = Id, Members = new MyPhone.Notifications.GroupMembers() { Action = ActionType.Updated } };
                    MakeUpdate(prifullmems, MyCallStorage.GetCallsFullState(callShownList.ToArray()));

                    upd_from_all_group.Items.Add(prifullmems);
                    ClientManager.NotifyClients(activeCallsClients.Intersect(newDistributionList2), upd_from_all_group);
                    upd_from_all_group.Items.Clear();

                    newDistributionList2.ExceptWith(callDistributionList);
                    newDistributionList2.IntersectWith(distributionList);
                    if (newDistributionList2.Count != 0)
                    {
                        var prifullmicalls = new Group() { Action = ActionType.Updated, Id = Id, Members = new MyPhone.Notifications.GroupMembers() { Action = ActionType.Updated } };
                        MakeUpdate(prifullmicalls, callShownList.Select(x => new GroupMember() { Action = ActionType.Updated, Id = x, Connections = Group.emptylc }));
                        upd_from_all_group.Items.Add(prifullmicalls);
                        ClientManager.NotifyClients(newDistributionList2.Except(activeCallsClients), upd_from_all_group);
                        upd_from_all_group.Items.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a one-member delta for an extension that is in this group's member list. A fresh
        /// member made from the extension is compared with the stored one by CompareAndUpdate, and
        /// a non-null result is wrapped in an Updated group. Returns null for non-extensions,
        /// non-members and unchanged members.
        /// </summary>
        internal Group GetUpdate(DN dn)
        {
            if (dn is Extension ext)
            {
                if (Members.TheList.TryGetValue(dn.ID, out var mbr))
                {
                    var upd = new MyPhone.Notifications.GroupMember(ext)?.CompareAndUpdate(mbr);
                    if (upd != null)
                    {
                        var grp = new Group() { Action = ActionType.Updated, Id = this.Id };
                        grp.Members = new MyPhone.Notifications.GroupMembers() { Action = ActionType.Updated };
                        Group.MakeUpdate(grp, [upd]);
                        return grp;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Merges val into fullUpdate field by field and returns a delta. fullUpdate is first
        /// marked FullUpdate; a set Action in val that differs replaces it, becomes the delta's
        /// action and sets fullUpdate.Id. Each field set in val that differs is copied into both.
        /// Members are compared by GroupMembers.CompareAndUpdate, which creates a FullUpdate
        /// container in fullUpdate if it has none. Returns null when nothing differed.
        /// </summary>
        internal static Group SyncProps2(Group fullUpdate, Group val, int id)
        {
            fullUpdate.Action = ActionType.FullUpdate;

            // Lazy, so no delta exists unless some field differs; IsValueCreated at the end
            // decides whether to return it.
            var fui2 = new Lazy<Group>(() =>
            {
                return new Group() { Action = ActionType.Updated, Id = id };
            });
            if (val.Action.HasValue && !val.Action.Equals(fullUpdate.Action))
            {
                fui2.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }
            if (val.Name != null && (!val.Name.Equals(fullUpdate.Name)))
                fullUpdate.Name = fui2.Value.Name = val.Name;
            if (val.Language != null && (!val.Language.Equals(fullUpdate.Language)))
                fullUpdate.Language = fui2.Value.Language = val.Language;
            if (val.CurrentGroupHours.HasValue && (!val.CurrentGroupHours.Equals(fullUpdate.CurrentGroupHours)))
                fullUpdate.CurrentGroupHours = fui2.Value.CurrentGroupHours = val.CurrentGroupHours;
            // OverrideExpiresAt is a non-nullable DateTime, so only the equality test decides this
            // branch.
            if (val.OverrideExpiresAt != null && (!val.OverrideExpiresAt.Equals(fullUpdate.OverrideExpiresAt)))
                fullUpdate.OverrideExpiresAt = fui2.Value.OverrideExpiresAt = val.OverrideExpiresAt;
            if (val.OpenedHoursOperator != null && (!val.OpenedHoursOperator.Equals(fullUpdate.OpenedHoursOperator)))
                fullUpdate.OpenedHoursOperator = fui2.Value.OpenedHoursOperator = val.OpenedHoursOperator;
            if (val.ClosedHoursOperator != null && (!val.ClosedHoursOperator.Equals(fullUpdate.ClosedHoursOperator)))
                fullUpdate.ClosedHoursOperator = fui2.Value.ClosedHoursOperator = val.ClosedHoursOperator;
            if (val.BreakTimeOperator != null && (!val.BreakTimeOperator.Equals(fullUpdate.BreakTimeOperator)))
                fullUpdate.BreakTimeOperator = fui2.Value.BreakTimeOperator = val.BreakTimeOperator;
            if (val.CustomOperator != null && (!val.CustomOperator.Equals(fullUpdate.CustomOperator)))
                fullUpdate.CustomOperator = fui2.Value.CustomOperator = val.CustomOperator;
            if (val.OpenedHoursPrompt != null && (!val.OpenedHoursPrompt.Equals(fullUpdate.OpenedHoursPrompt)))
                fullUpdate.OpenedHoursPrompt = fui2.Value.OpenedHoursPrompt = val.OpenedHoursPrompt;
            if (val.ClosedHoursPrompt != null && (!val.ClosedHoursPrompt.Equals(fullUpdate.ClosedHoursPrompt)))
                fullUpdate.ClosedHoursPrompt = fui2.Value.ClosedHoursPrompt = val.ClosedHoursPrompt;
            if (val.BreakTimePrompt != null && (!val.BreakTimePrompt.Equals(fullUpdate.BreakTimePrompt)))
                fullUpdate.BreakTimePrompt = fui2.Value.BreakTimePrompt = val.BreakTimePrompt;
            if (val.CustomPrompt != null && (!val.CustomPrompt.Equals(fullUpdate.CustomPrompt)))
                fullUpdate.CustomPrompt = fui2.Value.CustomPrompt = val.CustomPrompt;
            if (val.DisableOpenedHoursPrompt.HasValue && (!val.DisableOpenedHoursPrompt.Equals(fullUpdate.DisableOpenedHoursPrompt)))
                fullUpdate.DisableOpenedHoursPrompt = fui2.Value.DisableOpenedHoursPrompt = val.DisableOpenedHoursPrompt;
            if (val.DisableClosedHoursPrompt.HasValue && (!val.DisableClosedHoursPrompt.Equals(fullUpdate.DisableClosedHoursPrompt)))
                fullUpdate.DisableClosedHoursPrompt = fui2.Value.DisableClosedHoursPrompt = val.DisableClosedHoursPrompt;
            if (val.DisableBreakTimePrompt.HasValue && (!val.DisableBreakTimePrompt.Equals(fullUpdate.DisableBreakTimePrompt)))
                fullUpdate.DisableBreakTimePrompt = fui2.Value.DisableBreakTimePrompt = val.DisableBreakTimePrompt;
            if (val.DisableCustomPrompt.HasValue && (!val.DisableCustomPrompt.Equals(fullUpdate.DisableCustomPrompt)))
                fullUpdate.DisableCustomPrompt = fui2.Value.DisableCustomPrompt = val.DisableCustomPrompt;
            if (val.AllowCallService.HasValue && (!val.AllowCallService.Equals(fullUpdate.AllowCallService)))
                fullUpdate.AllowCallService = fui2.Value.AllowCallService = val.AllowCallService;
            if (val.Members != null)
            {
                if (fullUpdate.Members == null)
                    fullUpdate.Members = new GroupMembers() { Action = ActionType.FullUpdate };
                var upd = val.Members.CompareAndUpdate(fullUpdate.Members);
                if (upd != null)
                    fui2.Value.Members = upd;
            }
            return (fui2.IsValueCreated) ? fui2.Value : null;
        }

        /// <summary>
        /// Empty instance for deserialisation and for building partial messages; its tracking sets
        /// stay empty.
        /// </summary>
        public Group()
        {
        }

        private ActionType? _Action;
        private int? _Id;
        private string _Name;
        private GroupMembers _Members;
        private string _Language;
        private GroupHoursMode? _CurrentGroupHours;
        private DateTime _OverrideExpiresAt;
        private ForwardDestination _OpenedHoursOperator;
        private ForwardDestination _BreakTimeOperator;
        private ForwardDestination _ClosedHoursOperator;
        private ForwardDestination _CustomOperator;
        private string _OpenedHoursPrompt;
        private string _ClosedHoursPrompt;
        private string _BreakTimePrompt;
        private string _CustomPrompt;
        private bool? _DisableCustomPrompt;
        private bool? _DisableOpenedHoursPrompt;
        private bool? _DisableClosedHoursPrompt;
        private bool? _DisableBreakTimePrompt;
        private bool? _AllowCallService;
        private ProtoBuf.IExtension extensionObject;

        /// <summary>
        /// Tags 1 and 2 are marked required, so Action and Id are expected in every serialised
        /// Group, and the other properties are optional. The field numbers are the wire contract
        /// with clients, so renumbering one breaks decoding on the other side.
        /// </summary>
        [ProtoBuf.ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        [ProtoBuf.ProtoMember(2, IsRequired = true, Name = "Id", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [ProtoBuf.ProtoMember(3, IsRequired = false, Name = "Name", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        [ProtoBuf.ProtoMember(5, IsRequired = false, Name = "Members", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public GroupMembers Members
        {
            get { return _Members; }
            set { _Members = value; }
        }

        [ProtoBuf.ProtoMember(6, IsRequired = false, Name = "Language", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Language
        {
            get { return _Language; }
            set { _Language = value; }
        }

        [ProtoBuf.ProtoMember(7, IsRequired = false, Name = "CurrentGroupHours", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public GroupHoursMode? CurrentGroupHours
        {
            get { return _CurrentGroupHours; }
            set { _CurrentGroupHours = value; }
        }

        /// <summary>
        /// Holds UTC after the conversions in the constructor and in DistributeUpdate.
        /// </summary>
        [ProtoBuf.ProtoMember(8, IsRequired = false, Name = "OverrideExpiresAt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public DateTime OverrideExpiresAt
        {
            get { return _OverrideExpiresAt; }
            set { _OverrideExpiresAt = value; }
        }

        [ProtoBuf.ProtoMember(9, IsRequired = false, Name = "OpenedHoursOperator", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ForwardDestination OpenedHoursOperator
        {
            get { return _OpenedHoursOperator; }
            set { _OpenedHoursOperator = value; }
        }

        [ProtoBuf.ProtoMember(10, IsRequired = false, Name = "BreakTimeOperator", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ForwardDestination BreakTimeOperator
        {
            get { return _BreakTimeOperator; }
            set { _BreakTimeOperator = value; }
        }

        [ProtoBuf.ProtoMember(11, IsRequired = false, Name = "ClosedHoursOperator", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ForwardDestination ClosedHoursOperator
        {
            get { return _ClosedHoursOperator; }
            set { _ClosedHoursOperator = value; }
        }

        [ProtoBuf.ProtoMember(12, IsRequired = false, Name = "CustomOperator", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ForwardDestination CustomOperator
        {
            get { return _CustomOperator; }
            set { _CustomOperator = value; }
        }

        [ProtoBuf.ProtoMember(13, IsRequired = false, Name = "OpenedHoursPrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string OpenedHoursPrompt
        {
            get { return _OpenedHoursPrompt; }
            set { _OpenedHoursPrompt = value; }
        }

        [ProtoBuf.ProtoMember(14, IsRequired = false, Name = "ClosedHoursPrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string ClosedHoursPrompt
        {
            get { return _ClosedHoursPrompt; }
            set { _ClosedHoursPrompt = value; }
        }

        [ProtoBuf.ProtoMember(15, IsRequired = false, Name = "BreakTimePrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string BreakTimePrompt
        {
            get { return _BreakTimePrompt; }
            set { _BreakTimePrompt = value; }
        }

        [ProtoBuf.ProtoMember(16, IsRequired = false, Name = "CustomPrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string CustomPrompt
        {
            get { return _CustomPrompt; }
            set { _CustomPrompt = value; }
        }

        [ProtoBuf.ProtoMember(17, IsRequired = false, Name = "DisableCustomPrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? DisableCustomPrompt
        {
            get { return _DisableCustomPrompt; }
            set { _DisableCustomPrompt = value; }
        }

        [ProtoBuf.ProtoMember(18, IsRequired = false, Name = "DisableOpenedHoursPrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? DisableOpenedHoursPrompt
        {
            get { return _DisableOpenedHoursPrompt; }
            set { _DisableOpenedHoursPrompt = value; }
        }

        [ProtoBuf.ProtoMember(19, IsRequired = false, Name = "DisableClosedHoursPrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? DisableClosedHoursPrompt
        {
            get { return _DisableClosedHoursPrompt; }
            set { _DisableClosedHoursPrompt = value; }
        }

        [ProtoBuf.ProtoMember(20, IsRequired = false, Name = "DisableBreakTimePrompt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? DisableBreakTimePrompt
        {
            get { return _DisableBreakTimePrompt; }
            set { _DisableBreakTimePrompt = value; }
        }

        [ProtoBuf.ProtoMember(21, IsRequired = false, Name = "AllowCallService", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? AllowCallService
        {
            get { return _AllowCallService; }
            set { _AllowCallService = value; }
        }

        /// <summary>
        /// Lets protobuf-net keep fields it does not recognise in extensionObject, created on
        /// demand when createIfMissing is true.
        /// </summary>
        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        /// <summary>
        /// Presence visibility read from GLOBALLY_VISIBLE. UNDEFINED is only the default of
        /// lastVisibility on instances the configuration constructor has not set up.
        /// </summary>
        private enum VisibilityType
        {
            UNDEFINED = 0,
            PRESENCE = 1,
            GLOBALPRESENCE = 2,
            INVISIBLE = 3,
        }
    }
}
