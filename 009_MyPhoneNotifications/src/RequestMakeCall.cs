/*
 * Asks the server to dial a destination, which is the only required field. The intercom flag,
 * device id and call-control flag are optional and stay out of the message while they are null.
 * Unlike the other call requests in this group, it carries no connection id.
 */
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestMakeCall")]
    public class RequestMakeCall : IExtensible
    {
        private string _Destination;

        /// <summary>
        /// Destination is the first and only required field here. Tags 2 to 4 follow the same
        /// optional pattern as the pickup and barge-in requests, and tag 4 is EnableCallControl in
        /// all three.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = "Destination", DataFormat = DataFormat.Default)]
        public string Destination
        {
            get
            {
                return _Destination;
            }
            set
            {
                _Destination = value;
            }
        }

        private bool? _UseIntercomToSource;

        [ProtoMember(2, IsRequired = false, Name = "UseIntercomToSource", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? UseIntercomToSource
        {
            get
            {
                return _UseIntercomToSource;
            }
            set
            {
                _UseIntercomToSource = value;
            }
        }

        private string _DeviceID;

        [ProtoMember(3, IsRequired = false, Name = "DeviceID", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string DeviceID
        {
            get
            {
                return _DeviceID;
            }
            set
            {
                _DeviceID = value;
            }
        }

        private bool? _EnableCallControl;

        [ProtoMember(4, IsRequired = false, Name = "EnableCallControl", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? EnableCallControl
        {
            get
            {
                return _EnableCallControl;
            }
            set
            {
                _EnableCallControl = value;
            }
        }

        private IExtension extensionObject;

        /// <summary>
        /// The serializer uses this extension store to keep fields it cannot map to a property, so
        /// a message from a newer sender can be read and written again without losing them.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"DestinationID")]
        public string DestinationID { get; set; }

        [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"options")]
        public string options { get; set; }

        [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"FwdDest")]
        public string FwdDest { get; set; }
    }
}
