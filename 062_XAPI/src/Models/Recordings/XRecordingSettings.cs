/*
 * Holds the switches for quota e-mail, archive scheduling and compression, serialized as
 * RecordingSettings; every member is nullable.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Models.Recordings
{
    [DataContract(Name = "RecordingSettings")]
    public record XRecordingSettings
    {
        [DataMember]
        public bool? EmailWhenQuotaReachedEnabled { get; init; }

        /// <summary>
        /// Null passes, and a given percentage must be 0 through 100 inclusive.
        /// </summary>
        [DataMember]
        [Range(0, 100)]
        public int? EmailWhenQuotaReachedPercent { get; init; }

        [DataMember]
        public bool? IsScheduleForArchiveEnabled { get; init; }

        [DataMember]
        public bool? CallRecordingCompression { get; init; }
    }
}
