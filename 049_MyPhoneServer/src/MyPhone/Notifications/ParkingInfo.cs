/*
 * Holds the notification state of one call parking slot and turns its changes into small delta
 * messages. An item built from a ParkExtension is kept as the full state. Update folds
 * configuration changes into it in place, UpdateCalls reports changes to its waiting calls, and
 * CompareAndUpdate diffs this item against another full state. Each path returns a new ParkingInfo
 * with only the Id, an Updated action and the changed fields, or null when nothing changed, so the
 * caller has nothing to send.
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using SOLLAVEX.Configuration;
using MyPhoneServer;
using MyPhoneServer.Common;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"ParkingInfo")]
    public class ParkingInfo : BaseCallUpdater, IExtensibleExt, MyPhoneServer.Common.ICallUpdaterItem<SOLLAVEX.Configuration.ParkExtension, ParkingInfo>, IExtensibleExtGeneric<ParkingInfo>, IExtensible

    {
        public ParkingInfo() { }

        private ActionType? _Action;
        /// <summary>
        /// Field numbers 1 to 5 are the wire contract with clients, and renumbering them breaks
        /// messages the clients already decode. IsRequired makes protobuf-net always write Action
        /// and Id.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = DataFormat.ZigZag)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        /// <summary>
        /// Returns the same instance, so any change SyncProps2 makes to this item appears in every
        /// later full state.
        /// </summary>
        public ParkingInfo GetFullState()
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
        /// <summary>
        /// Keeps fields with unknown numbers that were read during deserialization, so they are not
        /// lost when the item is written again.
        /// </summary>
        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        public ParkingInfo(SOLLAVEX.Configuration.ParkExtension ext)
        {
            // Name and Number are both taken from ext.Number. Id.Value is read right after Id is
            // set, to find the cached DN object whose local connections become the initial waiting
            // calls.
            Action = ActionType.FullUpdate;
            Id = ext.ID;
            Name = ext.Number;
            Number = ext.Number;
            WaitingCalls = new LocalConnections(ClientManager.GetLocalConnections(ObjectModel.GetCachedObject<DN, DNObject>(Entity<DN, DNObject>.EntityType, Id.Value)));
        }

        public ParkingInfo Update(ParkExtension entity)
        {
            // Passes this item as the full state, so the stored item is changed in place while the
            // returned object carries only the differences.
            return SyncProps2(this, new ParkingInfo { Name = entity.Number, Number = entity.Number }, entity.ID);
        }

        public ParkingInfo UpdateCalls(Operation op, ActiveConnection ac)
        {
            // An item made with the parameterless constructor may have no Id, and Id.Value below
            // would throw, so no call update is reported.
            if (!Id.HasValue)
            { 
                return null; 
            }

            var connections = UpdateCalls(op, ac, WaitingCalls, Id.Value, "Park." + Number);
            // When the base UpdateCalls returns null, this method returns null too and no message
            // is built.
            if (connections == null) return null;

            return new ParkingInfo { Id = Id, Action = ActionType.Updated, WaitingCalls = connections };
        }

        public ParkingInfo CompareAndUpdate(ParkingInfo fullUpdate)
        {
            // Diffs this item's Name and Number into fullUpdate. Id must be set, because Id.Value
            // throws when it is null.
            return SyncProps2(fullUpdate, new ParkingInfo { Number = Number, Name = Name }, Id.Value);
        }

        internal static ParkingInfo SyncProps2(ParkingInfo fullUpdate, ParkingInfo val, int id)
        {
            // The stored full state is always re-marked as FullUpdate, unless val carries a
            // different action below.
            fullUpdate.Action = ActionType.FullUpdate;

            // The Lazy creates the delta only when the first differing field is found, and
            // IsValueCreated at the end shows whether anything changed. Example: a full state with
            // Number "700" and an entity with Number "701" gives Name and Number "701" in both the
            // full state and the delta.
            var changed = new Lazy<ParkingInfo>(() => new ParkingInfo { Action = ActionType.Updated, Id = id });

            if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
            {
                changed.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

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
                // Creates an empty full list first so the connection diff has a target to write
                // into.
                if (fullUpdate.WaitingCalls == null) fullUpdate.WaitingCalls = new LocalConnections { Action = ActionType.FullUpdate };
                var compareAndUpdate = val.WaitingCalls.CompareAndUpdate(fullUpdate.WaitingCalls);
                if (compareAndUpdate != null)
                {
                    changed.Value.WaitingCalls = compareAndUpdate;
                }
            }

            // A null result tells the caller there is nothing to send.
            return changed.IsValueCreated ? changed.Value : null;
        }
    }
}
