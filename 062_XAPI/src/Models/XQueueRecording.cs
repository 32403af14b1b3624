/*
 * How a queue records its calls as the caller may choose: not at all, recorded unless the caller
 * opts out, or recorded only when the caller opts in (the stored values 0, 1 and 2).
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "QueueRecording")]
    public enum XQueueRecording
    {
        [EnumMember]
        Disabled,
        [EnumMember]
        AllowToOptOut,
        [EnumMember]
        AskToOptIn
    }
}
