/*
 * Carries a barge-in request to the server as a protobuf message: a local connection id and a
 * barge-in mode are required, while a device contact and a call-control flag are optional.
 * protobuf-net serializes the public properties by their tag numbers. The private extension object
 * keeps any fields this class does not know, so they survive being read and written back.
 */
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestBargeInCall")]
    public class RequestBargeInCall : IExtensible
    {
        private int? _LocalConnectionId;

        private BargeInMode? _mode;

        /// <summary>
        /// Tag 1 is what identifies this field on the wire, because binary protobuf sends numbers,
        /// not names. Renaming the property is harmless, but changing the number breaks agreement
        /// with any reader that uses the old one. TwosComplement writes a plain varint, so an id of
        /// 300 takes two bytes and any negative id takes ten.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = "LocalConnectionId", DataFormat = DataFormat.TwosComplement)]
        public int? LocalConnectionId
        {
            get
            {
                return _LocalConnectionId;
            }
            set
            {
                _LocalConnectionId = value;
            }
        }

        [ProtoMember(2, IsRequired = true, Name = "mode", DataFormat = DataFormat.TwosComplement)]
        public BargeInMode? mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }

        private string _DeviceContact;

        [ProtoMember(3, IsRequired = false, Name = "DeviceContact", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string DeviceContact
        {
            get
            {
                return _DeviceContact;
            }
            set
            {
                _DeviceContact = value;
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

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"Destination")]
        public string Destination { get; set; }
    }
}
