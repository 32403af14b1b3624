/*
 * Builds the list message of local connections from call and active-connection pairs. Each pair
 * becomes a LocalConnection appended to Items and stored in TheList under the active connection's
 * hash code. CompareAndUpdate passes this list and the one given to JoinTool, typed on
 * LocalConnection.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace MyPhone.Notifications
{
    [global::ProtoBuf.ProtoContract(Name = @"LocalConnections")]
    public class LocalConnections : ExtensibleExtListBase<LocalConnections, LocalConnection>, IExtensibleExtList<LocalConnection>, IExtensibleExt, global::ProtoBuf.IExtensible
    {
        private ActionType? _Action;

        private readonly global::System.Collections.Generic.List<LocalConnection> _Items = new global::System.Collections.Generic.List<LocalConnection>();

        /// <summary>
        /// The key is the connection's hash code, not the call's. Two pairs sharing one active
        /// connection leave only the later item in TheList, though both stay in Items.
        /// </summary>
        internal LocalConnections(System.Collections.Generic.IEnumerable<MyPhoneServer.Common.ClientManager.CallConnectionPair> ac)
        {
            Action = Notifications.ActionType.FullUpdate;
            foreach (var c in ac)
            {
                var localConnection = new LocalConnection(c.TheCall, c.TheActiveConnection);
                Items.Add(localConnection);
                TheList[c.TheActiveConnection.GetHashCode()] = localConnection;
            }
        }

        public LocalConnections CompareAndUpdate(LocalConnections fullupdate)
        {
            return JoinTool.CompareAndUpdate<LocalConnections, LocalConnection>(this, fullupdate);
        }

        public LocalConnections()
        {
        }

        private global::ProtoBuf.IExtension extensionObject;

        /// <summary>
        /// Action is required tag 1 and the item list is tag 2, matching the other list messages.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        [global::ProtoBuf.ProtoMember(2, Name = @"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::System.Collections.Generic.List<LocalConnection> Items
        {
            get { return _Items; }
        }

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
