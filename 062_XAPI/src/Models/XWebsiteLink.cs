/*
 * Describes a website chat and call link together with its translations, styling and chat
 * settings. Id, Group, DN, Website and Name are data members but carry [JsonIgnore], so
 * System.Text.Json skips them when reading or writing JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "WebsiteLink")]
    public class XWebsiteLink
    {
        [DataMember]
        [JsonIgnore]
        public int? Id { get; init; }

        [DataMember]
        [JsonIgnore]
        [ShortString]
        public string? Group { get; init; }

        [DataMember]
        [JsonIgnore]
        public XPeer? DN { get; set; }

        [DataMember]
        [JsonIgnore]
        [StringList(16, 255)]
        [AbsoluteHttpUrlList]
        public string[]? Website { get; init; }

        [DataMember]
        [JsonIgnore]
        [ShortString]
        public string? Name { get; set; }

        /// <summary>
        /// [Key] makes Link the entity key, so OData addresses a link by this string rather than by
        /// Id.
        /// </summary>
        [Key]
        [DataMember]
        [ClickToCallId(AllowUppercase = true)]
        public string? Link { get; set; }

        /// <summary>
        /// ChatEnabled, CallsEnabled and MeetingEnabled are separate nullable switches, so each can
        /// be absent independently of the others.
        /// </summary>
        [DataMember]
        public bool? ChatEnabled { get; set; }

        [DataMember]
        public bool? CallsEnabled { get; set; }

        [DataMember]
        public bool? DefaultRecord { get; set; }

        [DataMember]
        public XWebsiteLinksTranslations? Translations { get; set; }

        [DataMember]
        public XLiveChatStyling? Styling { get; set; }

        [DataMember]
        public XGeneralLiveChatSettings? General { get; set; }

        [DataMember]
        public XLiveChatAdvancedSettings? Advanced { get; set; }

        [DataMember]
        public bool? Hidden { get; set; }

        [DataMember]
        public XLiveChatBox? ChatBox { get; set; }

        [DataMember]
        public bool? MeetingEnabled { get; set; }
    }
}
