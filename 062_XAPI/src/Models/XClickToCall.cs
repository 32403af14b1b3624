/*
 * Record extending XDN with click-to-call options: the authentication callers must meet, whether
 * phone, chat and video are offered, and the click-to-call identifier. All of these are init-only
 * and marked ConverterIgnore.
 */
using System.Runtime.Serialization;
using XAPI.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "ClickToCall")]
    public record XClickToCall : XDN
    {
        [DataMember]
        [ConverterIgnore]
        public XLiveChatAuthentication? CallUsRequirement { get; init; }

        [DataMember]
        [ConverterIgnore]
        public bool? CallUsEnablePhone { get; init; }

        [DataMember]
        [ConverterIgnore]
        public bool? CallUsEnableChat { get; init; }

        [DataMember]
        [ConverterIgnore]
        public bool? CallUsEnableVideo { get; init; }

        /// <summary>
        /// Validated by the ClickToCallId attribute from XAPI.Validators.
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        [XAPI.Validators.ClickToCallId]
        public string? ClickToCallId { get; init; }
    }
}
