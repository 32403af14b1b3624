/*
 * Describes a phone template as a data contract named PhoneTemplate, adding phone-specific fields
 * to the XTemplate base. Most members are nullable string arrays for codecs, ring tones, date and
 * time formats, time zones, languages, network configurations and display timeouts, alongside
 * nullable flags, the template's TemplateType and an array of XPhoneModel entries. No member
 * declared here carries a validation attribute.
 */
namespace XAPI.Models
{
    using System.Runtime.Serialization;
    using SOLLAVEX.Configuration.Templates;

    [DataContract(Name = "PhoneTemplate")]
    public class XPhoneTemplate : XTemplate
    {
        [DataMember]
        public string[]? Codecs
        {
            get;
            set;
        }

        [DataMember]
        public string? URL
        {
            get;
            set;
        }

        [DataMember]
        public XPhoneModel[]? Models
        {
            get;
            set;
        }

        [DataMember]
        public bool? XferTypeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public string[]? DateFormats
        {
            get;
            set;
        }

        [DataMember]
        public string[]? RingTones
        {
            get;
            set;
        }

        /// <summary>
        /// DefaultQueueRingTone is a single string kept apart from the QueueRingTones list; nothing
        /// here ties it to an entry of that list.
        /// </summary>
        [DataMember]
        public string? DefaultQueueRingTone
        {
            get;
            set;
        }

        [DataMember]
        public string[]? QueueRingTones
        {
            get;
            set;
        }

        [DataMember]
        public string[]? TimeFormats
        {
            get;
            set;
        }

        [DataMember]
        public string[]? TimeZones
        {
            get;
            set;
        }

        [DataMember]
        public string[]? Languages
        {
            get;
            set;
        }

        [DataMember]
        public string[]? AllowedNetConfigs
        {
            get;
            set;
        }

        [DataMember]
        public bool? AllowSSLProvisioning
        {
            get;
            set;
        }

        [DataMember]
        public bool? AddAllowed
        {
            get;
            set;
        }

        [DataMember]
        public bool? IsCustom
        {
            get;
            set;
        }

        /// <summary>
        /// The property shares its name with its type TemplateType from
        /// SOLLAVEX.Configuration.Templates, so inside this class a bare TemplateType can name
        /// either, and C# picks whichever fits the member access.
        /// </summary>
        [DataMember]
        public TemplateType? TemplateType
        {
            get;
            set;
        }

        [DataMember]
        public bool? RpsEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool? HotdeskingAllowed
        {
            get;
            set;
        }

        [DataMember]
        public string[]? PowerLedSettings
        {
            get;
            set;
        }

        [DataMember]
        public string[]? BacklightTimeouts
        {
            get;
            set;
        }

        [DataMember]
        public string[]? ScreenSaverTimeouts
        {
            get;
            set;
        }

        /// <summary>
        /// The only numeric member here; unlike the update intervals in the settings model it has
        /// no range attribute, so any int or null is accepted at this level.
        /// </summary>
        [DataMember]
        public int? MaxQueueCustomRingtones
        {
            get;
            set;
        }
    }
}
