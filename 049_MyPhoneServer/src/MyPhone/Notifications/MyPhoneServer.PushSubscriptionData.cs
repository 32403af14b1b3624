/*
 * Carries the details of one device push subscription read from a statistics record. Every field
 * is optional, and there is no Action or Id, so each message is sent as a whole rather than as a
 * change-only update.
 */
using ProtoBuf;

namespace MyPhone.Notifications
{
    /// <summary>
    /// This class can be used to synchronize push subscriptions list
    /// Change Tracking: No
    /// </summary>
    [ProtoContract(Name = "PushSubscriptionData")]
    public class PushSubscriptionData : IExtensible
    {
        // Unsubscription related fields
        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(1, IsRequired = false)]
        public string DeliveryType { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(2, IsRequired = false)]
        public string DestinationAddress { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(3, IsRequired = false)]
        public string ModelName {get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(4, IsRequired = false)]
        public string CustomName { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(5, IsRequired = false)]
        public string Instance { get; set; }
        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(6, IsRequired = false)]
        public string Options { get; set; }


        public PushSubscriptionData() { }
        /// <summary>
        /// Each property takes the statistics value stored under its own key. The values are copied
        /// as text, with no parsing or checking.
        /// </summary>
        public PushSubscriptionData(SOLLAVEX.Configuration.Statistics stat)
        {
            DeliveryType = stat["delivery_type"];
            DestinationAddress = stat["destination_address"];
            Instance = stat["instance"];
            ModelName = stat["model_name"];
            CustomName = stat["custom_name"];
            Options = stat["options"];
        }

        /// <summary>
        /// Keeps unknown fields read by protobuf-net so they can be written back unchanged;
        /// GetExtensionObject creates it only when asked to.
        /// </summary>
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
