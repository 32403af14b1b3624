/*
 * Carries voicemail storage, email quota alert, auto-delete and transcription settings as nullable
 * fields. The [Range] checks accept null, so a field left out passes validation.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using GenericUtilsNet;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "VoicemailSettings")]
    public class XVoicemailSettings
    {
        [DataMember]
        public int? Id { get; set; }

        [DataMember]
        public ulong? UsedSpace { get; set; }

        [DataMember]
        public bool? SendEmailQuotaEnabled { get; set; }
        /// <summary>
        /// Accepts 0 to 100 inclusive, so 80 passes and 101 fails.
        /// </summary>
        [DataMember]
        [Range(0, 100)]
        public int? SendEmailQuotaPercentage { get; set; }


        [DataMember]
        [QuotaRange(Path = QuotaPath.Voicemail)]
        public int? Quota { get; set; }
        
        [DataMember]
        [ENLNumber]
        public string? Extension { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? MinDuration { get; set; }

        [DataMember]
        public bool? AutoDeleteEnabled { get; set; }

        /// <summary>
        /// When set, the value must be from 1 to 10000. Zero days is rejected even while
        /// AutoDeleteEnabled is false, because the range check does not look at that flag.
        /// </summary>
        [DataMember]
        [Range(1, 10000)]
        public int? AutoDeleteDays { get; set; }

        [DataMember]
        public TranscribeEngine? TranscribeEngine { get; set; }

        [DataMember]
        [ShortString]
        public string? TranscribeRegion { get; set; }

        /// <summary>
        /// Unlike every other field here, this one is not nullable, and it is typed as
        /// ConcealedPassword rather than string.
        /// </summary>
        [DataMember]
        public ConcealedPassword TranscribeSecretKey { get; set; }

        [DataMember]
        [ShortString]
        public string? TranscribeLanguage { get; set; }

        [DataMember]
        public bool? RemoteStorageEnabled { get; set; }
    }
}
