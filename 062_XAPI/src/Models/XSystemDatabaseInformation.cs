/*
 * Reports database counters for call history, chat messages, chat files and today's outbound
 * calls, together with an optional identifier.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// Groups long-runing tasks and database registers.
/// </summary>
[DataContract(Name = "SystemDatabaseInformation")]
public class XSystemDatabaseInformation
{
    [DataMember]
    public int? Id { get; set; }

    /// <summary>
    /// A non-nullable long, so an unfilled count serializes as 0 instead of being left out.
    /// </summary>
    [DataMember]
    public long CallHistoryCount { get; set; }

    /// <summary>
    /// The count of all chat messages. Triggers a DB check per call.
    /// </summary>
    [DataMember]
    public long ChatMessagesCount { get; set; }

    /// <summary>
    /// The count of all chat files. Triggers a DB check per call.
    /// </summary>
    [DataMember]
    public long ChatFilesCount { get; set; }

    /// <summary>
    /// The count of calls made today. Triggers a DB check per call.
    /// </summary>
    [DataMember]
    public long TodayOutboundCallsCount { get; set; }

}
