using ExtensionUtils;
using Microsoft.OData.Edm;
using System.Runtime.Serialization;
using XAPI.Serialization;

namespace XAPI.Models
{
    /// <summary>
    /// Queue statistics reset schedule DTO
    /// </summary>
    [DataContract(Name = "ResetQueueStatisticsSchedule")]
    public record XResetQueueStatisticsSchedule
    {
        /// <summary>
        /// Schedule frequency
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        public ResetQueueStatisticsFrequency? Frequency { get; init; }

        /// <summary>
        /// Weekly day
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        public DayOfWeek? Day { get; init; }

        /// <summary>
        /// Daily time
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        public TimeOfDay? Time { get; init; }
    }
}
