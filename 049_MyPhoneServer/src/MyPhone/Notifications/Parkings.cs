/*
 * Declares the protobuf message for park lists: a required Action plus the ParkingInfo entries. It
 * implements ICallUpdaterMessage over ParkExtension and ParkingInfo, and it keeps unknown wire
 * fields through protobuf-net's Extensible helper.
 */
using MyPhone.Notifications;
using System;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using MyPhoneServer.Common;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Options;
using System.Net.WebSockets;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = "Parkings")]
    public class Parkings : ICallUpdaterMessage<ParkExtension, ParkingInfo>, ProtoBuf.IExtensible
    {
        /// <summary>
        /// Tag 1 is required, so the Action is always written.
        /// </summary>
        [ProtoBuf.ProtoMember(1, IsRequired = true, DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action { get => _Action; set => _Action = value; }


        /// <summary>
        /// NB! This collection has to be a copy or track changes!
        /// Operation with ActiveConnection type is relevant and implemented
        /// This Messages' implementations attempt to compare objects to detect changes
        /// We need a full object for that. Micro Observable collections might sound handy, 
        /// we need to store the initial state of the collection for comparison, so:
        /// this is the actual list built by protobuf deserializer or the initial state of the collection before changes 
        /// </summary>
        [ProtoBuf.ProtoMember(2, DataFormat = ProtoBuf.DataFormat.Default)]
        public List<ParkingInfo> Items
        {
            // The property is get-only, so the list reference never changes and protobuf-net adds
            // to it when reading.
            get => this._Items;
        }
        readonly List<ParkingInfo> _Items = new List<ParkingInfo>();
        private System.Nullable<ActionType> _Action;
        /// <summary>
        /// Stores fields from the wire that this class doesn't declare, so they survive a read
        /// followed by a re-write.
        /// </summary>
        private ProtoBuf.IExtension extensionObject;

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) => ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
