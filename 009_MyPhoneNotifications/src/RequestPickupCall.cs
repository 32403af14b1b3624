/*
 * Builds a pickup request in which only the connection id is required. IsLocal, the device id and
 * the call-control flag may be left null, and a null member is left out of the message.
 * System.ComponentModel is imported for the DefaultValue attributes, which mark null as the
 * default of each optional member.
 */
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestPickupCall")]
    public class RequestPickupCall : IExtensible
    {
        private int? _LocalConnectionId;

        private bool? _IsLocal;

        private string _DeviceID;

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

        /// <summary>
        /// A null flag is not written at all, so a reader gets null back rather than false. Code on
        /// either side has to handle that third state.
        /// </summary>
        [ProtoMember(2, IsRequired = false, Name = "IsLocal", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsLocal
        {
            get
            {
                return _IsLocal;
            }
            set
            {
                _IsLocal = value;
            }
        }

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

        /// <summary>
        /// Tag 4 is EnableCallControl here, as it is in the barge-in and make-call requests.
        /// </summary>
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

        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"PickupDest")]
        public string PickupDest { get; set; }
    }
}
