/*
 * Builds and keeps the server's full state of one conference from a statistics record, and
 * produces change-only messages for clients. The constructor fills every property and also fills
 * distributionList, the set of client IDs allowed to receive the state. Later, Update re-reads a
 * record, adjusts distributionList, changes this instance in place and returns only what changed.
 * SyncProps2 does the field-by-field diff for both Update and CompareAndUpdate. It writes new
 * values into the full state and collects them into a lazily created Updated message.
 */
using System;
using System.Linq;
using ProtoBuf;
using System.Collections.Generic;
using MyPhoneServer;
using MyPhoneServer.Bridges;
using SOLLAVEX.Configuration;

namespace MyPhone.Notifications
{
    /// <summary>
    /// Represents current conference state.
    /// Multiple ConferenceState messages may be sent to communicate different aspects of a conference state.
    /// </summary>
    [ProtoContract(Name = "ConferenceState")]
    public class ConferenceState : IExtensibleExt, IExtensibleExtGeneric<ConferenceState>, IExtensible
    {
        /// <summary>
        /// Not actually sent. Information only - used to send conference state only to clients listed in moderators
        /// </summary>
        internal HashSet<int> distributionList = new HashSet<int>();
        /// <summary>
        /// Returns this same instance, not a copy, when the client is in distributionList, and null
        /// otherwise, so an unlisted client gets no state.
        /// </summary>
        internal ConferenceState GetFullState(int clientId) => distributionList.Contains(clientId) ? this : null;

        /// <summary>
        /// Each comma-separated entry of moderators is resolved to an extension and its ID is added
        /// to distributionList; the state fields are then read from the same record.
        /// </summary>
        public ConferenceState(SOLLAVEX.Configuration.Statistics stat)
        {
            //Fill distribution
            foreach (var element in stat["moderators"].Split(','))
            {
                // An entry that resolves to null or throws is skipped, so one bad entry does not
                // stop the others from being added.
                try
                {
                    ObjectModel.InvokeOnDNType(element, (Extension ext) =>
                    {
                        if (ext != null)
                            distributionList.Add(ext.ID);
                    });
                }
                catch { }
            }
            // Every bridge ID is added whatever the moderators value holds, so bridges always
            // receive the state.
            distributionList.UnionWith(WmBridge.AllBridges.Select(x => x.ID));

            //Fill current state
            Action = ActionType.FullUpdate;
            // Id is the statistics object's hash code, and CompareAndUpdate later stamps its
            // deltas with this value.
            Id = stat.GetHashCode();
            // These flags are true only when the value is exactly "1", so a missing or other value
            // gives false; DisableUserInteractions is inverted and is true only when interaction
            // is "0".
            IsScheduled = "1".Equals(stat["scheduled"]);
            Cancelled = "1".Equals(stat["cancelled"]);
            DisableUserInteractions = "0".Equals(stat["interaction"]);
            IsActive = "1".Equals(stat["active"]);
            StartAt = stat["scheduledat"];
            EndAt = stat["schedule_ended_at"];
            Description = stat["description"];
            Name = stat["name"];
            PinCode = stat["pin"];
            Participants = new ConferenceParticipants(
                stat.GetArray("participants"),
                stat.GetArray("disconnected"));
            // A missing or non-numeric sheduleid gives 0, which also makes OwnedBy take the
            // moderators text below.
            ScheduleID = int.TryParse(stat["sheduleid"], out var val) ? val : 0;
            // ScheduleID was just set, so .Value does not throw; if no cached scheduled object
            // exists, temp is null and Type falls back to Audio, while pv_meeting_type "2" gives
            // Web and "1" OutboundAudio, as in Update.
            var schedObj = ObjectModel.GetCachedObject<SOLLAVEX.Configuration.Statistics, ScheduledConfObject>(Entity<SOLLAVEX.Configuration.Statistics, ScheduledConfObject>.EntityType, ScheduleID.Value);
            var temp = schedObj?["pv_meeting_type"];
            Type = temp == "2" ? MeetingType.WebMeeting : temp == "1" ? MeetingType.OutboundAudio : MeetingType.AudioConference;
            OwnedBy = ScheduleID == 0 ? stat["moderators"] : "";
        }

        public ConferenceState()
        {
        }

        /// <summary>
        /// Re-reads the record, moves this instance to the new values and returns only the changed
        /// fields, or null when nothing changed, while reporting how the set of permitted clients
        /// moved.
        /// </summary>
        public ConferenceState Update(
            SOLLAVEX.Configuration.Statistics stat,
            out HashSet<int> newDistribute,
            out HashSet<int> deletedDistribute,
            out HashSet<int> currentDistribute)
        {
            // The added and removed sets stay null when nothing was added or removed, so callers
            // must test for null rather than for an empty set.
            newDistribute = deletedDistribute = null;

            var t = stat["moderators"].Split(',');
            var newList = new HashSet<int>();
            foreach (var element in t)
            {
                try
                {
                    ObjectModel.InvokeOnDNType(element, (Extension ext) =>
                    {
                        if (ext != null)
                            newList.Add(ext.ID);
                    });
                }
                catch { }
            }
            newList.UnionWith(WmBridge.AllBridges.Select(x => x.ID));

            {
                // Removal runs before currentDistribute is taken, so currentDistribute holds
                // clients that had the state and keep it. Example: old {1,2} and new {2,3} give
                // deleted {1}, current {2}, new {3} and distributionList {2,3}.
                var deleted = new HashSet<int>(distributionList);
                deleted.ExceptWith(newList);
                if (deleted.Count > 0)
                {
                    deletedDistribute = deleted;
                    distributionList.ExceptWith(deleted);
                }
            }

            currentDistribute = new HashSet<int>(distributionList);

            newList.ExceptWith(distributionList);
            if (newList.Count > 0)
            {
                newDistribute = newList;
                distributionList.UnionWith(newList);
            }

            // val only holds the freshly read values, with Action and Id left null; OwnedBy is not
            // set here, so SyncProps2 leaves the earlier OwnedBy unchanged.
            var val = new ConferenceState
            {
                IsScheduled = "1".Equals(stat["scheduled"]),
                Cancelled = "1".Equals(stat["cancelled"]),
                DisableUserInteractions = "0".Equals(stat["interaction"]),
                IsActive = "1".Equals(stat["active"]),
                StartAt = stat["scheduledat"],
                EndAt = stat["schedule_ended_at"],
                Description = stat["description"],
                Name = stat["name"],
                PinCode = stat["pin"],
                Participants = new ConferenceParticipants(
                    stat.GetArray("participants"),
                    stat.GetArray("disconnected")),
                ScheduleID = int.TryParse(stat["sheduleid"], out var val_) ? val_ : 0
            };
            
            var temp = ObjectModel.GetCachedObject<SOLLAVEX.Configuration.Statistics, ScheduledConfObject>(Entity<SOLLAVEX.Configuration.Statistics, ScheduledConfObject>.EntityType, val.ScheduleID.Value)?["pv_meeting_type"];
            // "2" maps to Web, "1" to OutboundAudio, and any other value, including a missing
            // schedule object, to Audio.
            val.Type = temp == "2" ? MeetingType.WebMeeting : temp == "1" ? MeetingType.OutboundAudio : MeetingType.AudioConference;

            return SyncProps2(this, val, stat.GetHashCode());
        }

        /// <summary>
        /// Treats this instance as the source of values and changes fullUpdate in place, returning
        /// the delta stamped with this Id, or null when nothing differs or this has no Id; Action,
        /// OwnedBy and webMeetingParticipants are not copied, so they are never compared here.
        /// </summary>
        public ConferenceState CompareAndUpdate(ConferenceState fullUpdate)
        {
            if (Id == null)
                return null;
            var val = new ConferenceState
            {                
                IsScheduled = IsScheduled,
                IsActive = IsActive,
                StartAt = StartAt,
                EndAt = EndAt,
                Description = Description,
                Name = Name,
                PinCode = PinCode,
                Type = Type,
                Participants = Participants,
                ScheduleID = ScheduleID,
                DisableUserInteractions = DisableUserInteractions,
                Cancelled = Cancelled
            };
            return SyncProps2(fullUpdate, val, Id.Value);
        }
        /// <summary>
        /// A null field in val means "no change", so this path never clears a field. Example:
        /// fullUpdate.Name "A" and val.Name "B" set fullUpdate.Name to "B" and return {Updated, id,
        /// Name "B"}. If all fields match, the Lazy is never read and null is returned.
        /// </summary>
        internal static ConferenceState SyncProps2(ConferenceState fullUpdate, ConferenceState val, int id)
        {
            // fullUpdate is reset to FullUpdate first, so the branch below runs only when val
            // carries a different, non-null Action, which then goes into both messages.
            fullUpdate.Action = ActionType.FullUpdate;
            var result = new Lazy<ConferenceState>(() => new ConferenceState() { Action = ActionType.Updated, Id = id });

            if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
            {
                result.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

            if (val.Participants != null)
            {
                // An empty participants container is created when missing, so the nested
                // comparison always has a target; a non-null result becomes the delta's
                // Participants.
                fullUpdate.Participants ??= new ConferenceParticipants() { Action = ActionType.FullUpdate };
                var p = val.Participants.CompareAndUpdate(fullUpdate.Participants);
                if (p != null) result.Value.Participants = p;
            }

            if (val.Name != null && !val.Name.Equals(fullUpdate.Name)) fullUpdate.Name = result.Value.Name = val.Name;
            if (val.Description != null && !val.Description.Equals(fullUpdate.Description)) fullUpdate.Description = result.Value.Description = val.Description;
            if (val.StartAt != null && !val.StartAt.Equals(fullUpdate.StartAt)) fullUpdate.StartAt = result.Value.StartAt = val.StartAt;
            if (val.EndAt != null && !val.EndAt.Equals(fullUpdate.EndAt)) fullUpdate.EndAt = result.Value.EndAt = val.EndAt;

            if (val.IsActive != null && !val.IsActive.Equals(fullUpdate.IsActive)) fullUpdate.IsActive = result.Value.IsActive = val.IsActive;
            if (val.IsScheduled != null && !val.IsScheduled.Equals(fullUpdate.IsScheduled)) fullUpdate.IsScheduled = result.Value.IsScheduled = val.IsScheduled;

            if (val.PinCode != null && !val.PinCode.Equals(fullUpdate.PinCode)) fullUpdate.PinCode = result.Value.PinCode = val.PinCode;
            if (val.ScheduleID != null && !val.ScheduleID.Equals(fullUpdate.ScheduleID)) fullUpdate.ScheduleID = result.Value.ScheduleID = val.ScheduleID;

            if (val.Cancelled != null && !val.Cancelled.Equals(fullUpdate.Cancelled)) fullUpdate.Cancelled = result.Value.Cancelled = val.Cancelled;
            if (val.DisableUserInteractions != null && !val.DisableUserInteractions.Equals(fullUpdate.DisableUserInteractions)) fullUpdate.DisableUserInteractions = result.Value.DisableUserInteractions = val.DisableUserInteractions;
            if (val.Type != null && !val.Type.Equals(fullUpdate.Type)) fullUpdate.Type = result.Value.Type = val.Type;

            if (val.OwnedBy != null && !val.OwnedBy.Equals(fullUpdate.OwnedBy)) fullUpdate.OwnedBy = result.Value.OwnedBy = val.OwnedBy;

            return result.IsValueCreated ? result.Value : null;
        }

        /// <summary>
        /// Field numbers are what clients read on the wire; Action and Id are required, so
        /// protobuf-net always writes them, while the nullable members are written only when set.
        /// </summary>
        [ProtoMember(1, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action { get; set; }

        [ProtoMember(2, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public int? Id { get; set; }

        [System.ComponentModel.DefaultValue(default(ConferenceParticipants))]
        [ProtoMember(3, IsRequired = false)]
        public ConferenceParticipants Participants { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(4, IsRequired = false)]
        public string Name { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(5, IsRequired = false)]
        public string Description { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(6, IsRequired = false)]
        public string StartAt { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(7, IsRequired = false)]
        public string EndAt { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(8, IsRequired = false)]
        public bool? IsActive { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(9, IsRequired = false)]
        public bool? IsScheduled { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(10, IsRequired = false)]
        public string PinCode { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(11, IsRequired = false, DataFormat = DataFormat.TwosComplement)]
        public int? ScheduleID { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(12, IsRequired = false)]
        public bool? Cancelled { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(13, IsRequired = false)]
        public bool? DisableUserInteractions { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(14, IsRequired = false, DataFormat = DataFormat.TwosComplement)]
        public MeetingType? Type { get; set; }

        [System.ComponentModel.DefaultValue(default(ConferenceParticipants))]
        [ProtoMember(15, IsRequired = false)]
        public ConferenceParticipants webMeetingParticipants { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(16, IsRequired = false)]
        public string OwnedBy { get; set; }

        /// <summary>
        /// Holds unknown fields kept by protobuf-net on reading so they can be written back;
        /// GetExtensionObject creates it only when asked to.
        /// </summary>
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
