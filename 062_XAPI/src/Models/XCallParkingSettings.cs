/*
 * Data contract for call parking options. Every property is nullable, so a request may leave any
 * setting unset. Annotations bound the numeric values and check the hold music path and the
 * forward targets.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using ConfigurationManagementModel;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "CallParkingSettings")]
    public class XCallParkingSettings
    {
        /// <summary>
        /// A null value passes the Range check, so omitting this setting is not rejected.
        /// </summary>
        [DataMember]
        [Range(0, 999)]
        public int? MaximumParkedCalls { get; set; }

        [DataMember]
        [PlaylistOrPromptPath]
        public string? MusicOnHold { get; set; }

        [DataMember]
        public bool? AutoPickupEnabled { get; set; }

        [DataMember]
        [Range(0, 600)]
        public int? AutoPickupTimeout { get; set; }

        [DataMember]
        public TypeOfAutoPickupForward? AutoPickupForwardType { get; set; }

        /// <summary>
        /// Must pass the ExistingExtensionNumber check, while the external number below is checked
        /// as a phone number instead.
        /// </summary>
        [DataMember]
        [ExistingExtensionNumber]
        public string? AutoPickupForwardDN { get; set; }

        [DataMember]
        [PhoneNumber]
        public string? AutoPickupForwardExternalNumber { get; set; }
    }
}
