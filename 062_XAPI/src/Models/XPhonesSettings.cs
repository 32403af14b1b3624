/*
 * Holds phone provisioning options serialized under the contract name PhonesSettings. Every member
 * is nullable, so a payload may leave any of them out, and the vendor refresh intervals carry
 * per-vendor ZeroOrRange bounds.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    using XAPI.Validators;

    [DataContract(Name = "PhonesSettings")]
    public record XPhonesSettings
    {
        /// <summary>
        /// Only this profile name is length-limited; the flags below carry no validation
        /// attributes.
        /// </summary>
        [ShortString]
        [DataMember]
        public string? CustomDNDProfile
        {
            get;
            set;
        }

        [DataMember]
        public bool? PhoneAllowMultiFirmwares
        {
            get;
            set;
        }

        [DataMember]
        public bool? AllowMultiQueueRingtones
        {
            get;
            set;
        }

        [DataMember]
        public bool? UseRpcForLocalPhones
        {
            get;
            set;
        }

        [DataMember]
        public bool? UseProvisioningSecret
        {
            get;
            set;
        }

        [DataMember]
        public bool? AutoCleanupFirmware
        {
            get;
            set;
        }

        /// <summary>
        /// Bounds differ by vendor: 5 to 9999 for Fanvil, 3600 to 2592000 for Yealink and Snom, and
        /// 5 to 720 for Grandstream.
        /// </summary>
        [ZeroOrRange(5, 9999)]
        [DataMember]
        public int? FanvilUpdateInterval
        {
            get;
            set;
        }

        [ZeroOrRange(3600, 2592000)]
        [DataMember]
        public int? YealinkUpdateInterval
        {
            get;
            set;
        }

        [ZeroOrRange(3600, 2592000)]
        [DataMember]
        public int? SnomUpdateInterval
        {
            get;
            set;
        }

        [ZeroOrRange(5, 720)]
        [DataMember]
        public int? GrandstreamUpdateInterval
        {
            get;
            set;
        }
    }
}
