/*
 * Conference configuration contract whose text properties each pass a dedicated validator, drawn
 * from both XAPI.Validators and _BRIVOLIA.ExtensionUtils.Validators. The flags and Id carry no
 * checks.
 */
using System.Runtime.Serialization;
using _BRIVOLIA.ExtensionUtils.Validators;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "ConferenceSettings")]
    public class XConferenceSettings
    {
        [DataMember]
        public int? Id { get; set; }

        /// <summary>
        /// Both attributes apply, so the extension must be a non-empty string that also satisfies
        /// ENLNumber.
        /// </summary>
        [DataMember]
        [ENLNumber, NotEmptyString]
        public string? Extension { get; set; }

        [DataMember]
        public bool? EnablePin { get; set; }

        /// <summary>
        /// Validated regardless of EnablePin, because no check here ties the PIN to that flag.
        /// </summary>
        [DataMember]
        [PinNumber]
        public string? PinNumber { get; set; }

        /// <summary>
        /// External numbers arrive as a single string rather than an array, limited by
        /// PrintableAttribute with the argument 500.
        /// </summary>
        [DataMember]
        [PrintableAttribute(500)]
        public string? ExternalNumbers { get; set; }

        [DataMember]
        public bool? AutoCallParticipants { get; set; }

        [DataMember]
        [WebMeetingZone]
        public string? Zone { get; set; }

        [DataMember]
        [PlaylistOrPromptPath]
        public string? MusicOnHold { get; set; }

        [DataMember]
        [LongString]
        public string? LogoPath { get; set; }

        [DataMember]
        public bool? EnableLocalMCU { get; set; }
    }
}
