/*
 * Describes one active call as a protobuf message built from a call state snapshot, and computes
 * the partial update between two such messages. The constructor takes the snapshot ID as Id and
 * turns the owner, talking and routing parties into text through ToCallerStr. CompareAndUpdate
 * follows the same scheme as the voicemail message: this instance supplies the new values, and a
 * scratch copy without Action or Id goes to SyncProps2. The stored copy passed in is overwritten,
 * while a lazily created Updated message collects only the changed fields.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace MyPhone.Notifications
{

    [global::ProtoBuf.ProtoContract(Name = @"Call")]
    public class Call : IExtensibleExt, IExtensibleExtGeneric<Call>, global::ProtoBuf.IExtensible
    {
        private ActionType? _Action;

        private int? _Id;


        private string _Owner;

        private string _TalkingTo;

        private string _RoutingTo;

        private DateTime _StartedAt;

        private DateTime _AnsweredAt;

        private global::ProtoBuf.IExtension extensionObject;

        public Call(SOLLAVEX.Configuration.OMCallCollector.CallStateSnapshot c)
        {
            Action = ActionType.FullUpdate;
            Id = c.ID;
            Owner = SOLLAVEX.Configuration.OMCallCollector.CallStateSnapshot.ToCallerStr(c.Owner);
            TalkingTo = SOLLAVEX.Configuration.OMCallCollector.CallStateSnapshot.ToCallerStr(c.TalkTo);
            RoutingTo = SOLLAVEX.Configuration.OMCallCollector.CallStateSnapshot.ToCallerStr(c.RoutingTo);
            // Times the snapshot lacks stay null, so an unanswered call has no AnsweredAt and the
            // diff ignores it.
            StartedAt = c.StartedAt.HasValue ? (DateTime)c.StartedAt.Value : null;
            AnsweredAt = c.AnsweredAt.HasValue ? (DateTime)c.AnsweredAt.Value : null;
        }

        /// <summary>
        /// Null when this call has no Id. Otherwise the result is still null unless some party or
        /// time differs.
        /// </summary>
        public Call CompareAndUpdate(Call fullUpdate)
        {
            if (!Id.HasValue)
                return null;

            // Action and Id are left unset here, so the result always has Action Updated and the
            // id passed separately.
            var previousCall = new Call
            {
                Owner = Owner,
                TalkingTo = TalkingTo,
                RoutingTo = RoutingTo,
                StartedAt = StartedAt,
                AnsweredAt = AnsweredAt,
            };

            return SyncProps2(fullUpdate, previousCall, Id.Value);
        }

        /// <summary>
        /// Example: a call first seen ringing has a null AnsweredAt in the stored copy. Once the
        /// new snapshot brings an answer time, the result is Action Updated with the id and
        /// AnsweredAt only, and the stored copy takes the same time. A party that becomes null is
        /// not copied, so the stored copy keeps its last value.
        /// </summary>
        internal static Call SyncProps2(Call fullUpdate, Call val, int id)
        {
            // The stored copy is reset to FullUpdate before the comparisons, so the Action branch
            // compares against FullUpdate.
            fullUpdate.Action = Notifications.ActionType.FullUpdate;
            var update = new System.Lazy<Call>(() => new Call { Action = Notifications.ActionType.Updated, Id = id });

            if (val.Action.HasValue && !val.Action.Equals(fullUpdate.Action)) { update.Value.Action = val.Action; fullUpdate.Action = val.Action; fullUpdate.Id = id; }
            if (val.Owner != null && !val.Owner.Equals(fullUpdate.Owner)) { fullUpdate.Owner = update.Value.Owner = val.Owner; }
            if (val.TalkingTo != null && !val.TalkingTo.Equals(fullUpdate.TalkingTo)) { fullUpdate.TalkingTo = update.Value.TalkingTo = val.TalkingTo; }
            if (val.RoutingTo != null && !val.RoutingTo.Equals(fullUpdate.RoutingTo)) { fullUpdate.RoutingTo = update.Value.RoutingTo = val.RoutingTo; }
            if (val.StartedAt != null && !val.StartedAt.Equals(fullUpdate.StartedAt)) { fullUpdate.StartedAt = update.Value.StartedAt = val.StartedAt; }
            if (val.AnsweredAt != null && !val.AnsweredAt.Equals(fullUpdate.AnsweredAt)) { fullUpdate.AnsweredAt = update.Value.AnsweredAt = val.AnsweredAt; }

            // The lazy value was never created, meaning no field differed and there is nothing to
            // send.
            if (!update.IsValueCreated) return null;

            return update.Value;
        }

        public Call()
        {
        }

        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }


        /// <summary>
        /// Tags go from 2 straight to 4, so tag 3 is unused by this contract. Renumbering would
        /// break readers of the existing tags.
        /// </summary>
        [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"Owner", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public string Owner
        {
            get { return _Owner; }
            set { _Owner = value; }
        }

        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"TalkingTo", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public string TalkingTo
        {
            get { return _TalkingTo; }
            set { _TalkingTo = value; }
        }

        [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"RoutingTo", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public string RoutingTo
        {
            get { return _RoutingTo; }
            set { _RoutingTo = value; }
        }

        [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"StartedAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public DateTime StartedAt
        {
            get { return _StartedAt; }
            set { _StartedAt = value; }
        }

        [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"AnsweredAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public DateTime AnsweredAt
        {
            get { return _AnsweredAt; }
            set { _AnsweredAt = value; }
        }

        /// <summary>
        /// Gives protobuf-net a place to keep fields it does not recognize, creating that store
        /// only when asked to.
        /// </summary>
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
