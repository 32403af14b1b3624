/*
 * Holds every active call as a list message built from an array of call state snapshots. Each
 * snapshot becomes a Call appended to Items and registered in TheList under the snapshot's hash
 * code. CompareAndUpdate hands this list and the one passed in to JoinTool.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace MyPhone.Notifications
{
    [global::ProtoBuf.ProtoContract(Name = @"Calls")]
    public class Calls : ExtensibleExtListBase<Calls, Call>, IExtensibleExtList<Call>, IExtensibleExt, global::ProtoBuf.IExtensible
    {
        private ActionType? _Action;

        /// <summary>
        /// A null array throws at the foreach. An empty one gives a FullUpdate list with no items.
        /// </summary>
        public Calls(SOLLAVEX.Configuration.OMCallCollector.CallStateSnapshot[] calls)
        {
            Action = Notifications.ActionType.FullUpdate;
            foreach (var c in calls)
            {
                var call = new Call(c);
                Items.Add(call);
                TheList[c.GetHashCode()] = call;
            }
        }

        /// <summary>
        /// The list type and the item type are given explicitly, so JoinTool works on Call items.
        /// </summary>
        public Calls CompareAndUpdate(Calls fullupdate)
        {
            return JoinTool.CompareAndUpdate<Calls, Call>(this, fullupdate);
        }

        public Calls()
        {
        }

        private readonly global::System.Collections.Generic.List<Call> _Items = new global::System.Collections.Generic.List<Call>();

        private global::ProtoBuf.IExtension extensionObject;

        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        /// <summary>
        /// Only the items and Action are serialized; TheList stays in memory.
        /// </summary>
        [global::ProtoBuf.ProtoMember(2, Name = @"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::System.Collections.Generic.List<Call> Items
        {
            get { return _Items; }
        }

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
