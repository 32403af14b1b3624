/*
 * Carries voice menu state to clients. IVRs is the message that wraps a list of IVRInfo items
 * under one action, and each IVRInfo holds one menu's Id, name, number and waiting calls. An
 * IVRInfo built from an IVR configuration object is kept as the full state. Update folds
 * configuration changes into it in place, UpdateCalls reports changes to its waiting calls, and
 * CompareAndUpdate diffs it against another full state. Each returns a small IVRInfo with only the
 * Id, an Updated action and the changed fields, or null when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;
using SOLLAVEX.Configuration;
using MyPhoneServer;
using MyPhoneServer.Common;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"IVRs")]
    public class IVRs : MyPhoneServer.Common.ICallUpdaterMessage<SOLLAVEX.Configuration.IVR, IVRInfo>, IExtensible

    {
        /// <summary>
        /// Creating the list here means Items is never null, even for an empty message.
        /// </summary>
        public IVRs() { _Items = new System.Collections.Generic.List<IVRInfo>(); }

        private ActionType? _Action;
        /// <summary>
        /// IsRequired makes protobuf-net always write Action, which applies to the whole list of
        /// items.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = DataFormat.ZigZag)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }
        private readonly System.Collections.Generic.List<IVRInfo> _Items;
        /// <summary>
        /// Items has no setter, so the list can be filled or cleared but never replaced.
        /// </summary>
        [ProtoMember(2, Name=@"Items", DataFormat = DataFormat.Default)]
        public List<IVRInfo> Items
        {
            get { return _Items; }
        }

        private ProtoBuf.IExtension extensionObject;
        /// <summary>
        /// Keeps unknown fields read during deserialization, so they survive when the message is
        /// written again.
        /// </summary>
        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }

    [ProtoContract(Name=@"IVRInfo")]
    public class IVRInfo : BaseCallUpdater, IExtensibleExt, MyPhoneServer.Common.ICallUpdaterItem<SOLLAVEX.Configuration.IVR, IVRInfo>, IExtensibleExtGeneric<IVRInfo>, IExtensible

    {
        public IVRInfo() { }

        private ActionType? _Action;
        /// <summary>
        /// Field numbers 1 to 5 form the wire contract with clients and must not be renumbered.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = DataFormat.ZigZag)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        /// <summary>
        /// Returns this instance, so in-place changes made by Update show up in later full states.
        /// </summary>
        public IVRInfo GetFullState()
        {
            return this;
        }

        private int? _Id;
        [ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = DataFormat.ZigZag)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        private string _Name;
        [ProtoMember(3, IsRequired = false, Name=@"Name", DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        private string _Number;
        [ProtoMember(4, IsRequired = false, Name=@"Number", DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string Number
        {
            get { return _Number; }
            set { _Number = value; }
        }
        private LocalConnections _WaitingCalls;
        [ProtoMember(5, IsRequired = false, Name=@"WaitingCalls", DataFormat = DataFormat.Default)]
        [DefaultValue(default(LocalConnections))]
        public LocalConnections WaitingCalls
        {
            get { return _WaitingCalls; }
            set { _WaitingCalls = value; }
        }
        private ProtoBuf.IExtension extensionObject;
        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        public IVRInfo(SOLLAVEX.Configuration.IVR ext)
        {
            Action = ActionType.FullUpdate;
            Id = ext.ID;
            // Id is set first because the cached DN object for this menu is looked up by Id.Value.
            // Its local connections become the initial waiting calls.
            WaitingCalls = new LocalConnections(ClientManager.GetLocalConnections(ObjectModel.GetCachedObject<DN, DNObject>(Entity<DN, DNObject>.EntityType, Id.Value)));
            Name = ext.Name;
            Number = ext.Number;
        }

        public IVRInfo Update(IVR entity)
        {
            // The stored item is passed to SyncProps2 as the full state, so it is changed in place
            // and only the returned delta holds the differences. Example: a stored Name "Sales"
            // and an entity Name "Support" with the same Number give a delta with the Id, Action
            // Updated and Name "Support".
            return SyncProps2(this, new IVRInfo { Name = entity.Name, Number = entity.Number }, entity.ID);
        }

        public IVRInfo UpdateCalls(Operation op, ActiveConnection ac)
        {
            // Without an Id, Id.Value below would throw, so no call update is reported.
            if (!Id.HasValue)
            {
                return null;
            }

            var connections = UpdateCalls(op, ac, WaitingCalls, Id.Value, "IVR." + Number);
            // When the base UpdateCalls returns null, this method returns null and no message is
            // built.
            if (connections == null) return null;

            // The delta carries only the Id, Updated and the new connections. Name and Number stay
            // null, so they are not sent.
            return new IVRInfo { Id = Id, Action = ActionType.Updated, WaitingCalls = connections };
        }

        public IVRInfo CompareAndUpdate(IVRInfo fullUpdate)
        {
            // Diffs this item's Name, Number and waiting calls into fullUpdate. Id must be set,
            // because Id.Value throws when it is null.
            return SyncProps2(fullUpdate, new IVRInfo { Number = Number, Name = Name, WaitingCalls = WaitingCalls }, Id.Value);
        }

        internal static IVRInfo SyncProps2(IVRInfo fullUpdate, IVRInfo val, int id)
        {
            // Marks the full state as FullUpdate before any comparison, so it always reads as a
            // complete snapshot.
            fullUpdate.Action = ActionType.FullUpdate;

            // The delta object is created only when a first change is found, and IsValueCreated
            // then decides between returning it and returning null.
            var changed = new Lazy<IVRInfo>(() => new IVRInfo { Action = ActionType.Updated, Id = id });

            // Update and CompareAndUpdate both build val without an Action, so on their paths this
            // branch is skipped.
            if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
            {
                changed.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

            // Null fields in val are skipped, so a change can never clear Name or Number.
            if (val.Name != null && !val.Name.Equals(fullUpdate.Name))
            {
                fullUpdate.Name = changed.Value.Name = val.Name;
            }


            if (val.Number != null && !val.Number.Equals(fullUpdate.Number))
            {
                fullUpdate.Number = changed.Value.Number = val.Number;
            }



            if (val.WaitingCalls != null)
            {
                // An empty full list is created first so the connection diff has a target to
                // update.
                if (fullUpdate.WaitingCalls == null) fullUpdate.WaitingCalls = new LocalConnections { Action = ActionType.FullUpdate };
                var compareAndUpdate = val.WaitingCalls.CompareAndUpdate(fullUpdate.WaitingCalls);
                if (compareAndUpdate != null)
                {
                    // Only the connection changes reported by the diff go into the delta, not the
                    // whole list.
                    changed.Value.WaitingCalls = compareAndUpdate;
                }
            }

            // A null result means nothing differed and nothing should be sent.
            return changed.IsValueCreated ? changed.Value : null;
        }
    }
}
