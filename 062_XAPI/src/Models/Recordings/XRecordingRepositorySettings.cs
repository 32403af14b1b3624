/*
 * Carries the storage settings for call recordings: quota, automatic deletion, storage path, an
 * archive switch and two usage figures, serialized under the contract name
 * RecordingRepositorySettings. Every member is nullable, so a value left out of a request stays
 * null.
 */
using System;
using System.Runtime.Serialization;
using XAPI.Validators;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Models.Recordings
{
    [DataContract(Name = "RecordingRepositorySettings")]
    public record XRecordingRepositorySettings
    {
        [DataMember]
        [QuotaRange(Path = QuotaPath.Recordings)]
        public int? RecordingsQuota { get; init; }

        [DataMember]
        public bool? AutoDeleteRecordingEnabled { get; init; }

        /// <summary>
        /// Range lets null through, so an unset value is accepted, and a given value must lie
        /// between 0 and 10000 inclusive.
        /// </summary>
        [DataMember]
        [Range(0, 10000)]
        public int? AutoDeleteRecordingDays { get; init; }

        [DataMember]
        [LongString]
        public string RecordingPath { get; init; }

        /// <summary>
        /// Unlike the init-only settings, the two usage figures have setters, so they can be filled
        /// in after the record is built.
        /// </summary>
        [DataMember]
        public ulong? RecordingUsedSpace { get; set; }

        [DataMember]
        public int? RecordingDiskSpace { get; set; }

        [DataMember]
        public bool? IsRecordingArchiveEnabled { get; init; }
    }
}
