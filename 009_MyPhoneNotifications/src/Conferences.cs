/*
 * Pairs an ActionType with a list of ConferenceState entries in one protobuf message, so that both
 * are sent and received together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"Conferences")]
    public  class Conferences : global::ProtoBuf.IExtensible
    {

        private System.Nullable<ActionType> _Action;
        /// <summary>
        /// Marked IsRequired, so the action is meant to be present in every message, and
        /// TwosComplement writes the enum's integer value as a plain varint.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public System.Nullable<ActionType> Action
        {
            get {return _Action;}
            set {_Action = value;}
        }
        /// <summary>
        /// The list is created once and has no setter, so it is never null, and both callers and
        /// the deserializer add to this same instance; an empty list writes no Items entries.
        /// </summary>
        private readonly global::System.Collections.Generic.List<MyPhone.Notifications.ConferenceState> _Items = new global::System.Collections.Generic.List<MyPhone.Notifications.ConferenceState>();
        [ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<MyPhone.Notifications.ConferenceState> Items
        {
            get { return _Items; }
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
