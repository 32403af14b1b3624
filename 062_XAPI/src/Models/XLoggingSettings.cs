/*
 * Log level, a keep-logs switch and a number of days to keep, each nullable so it may be omitted.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "LoggingSettings")]
public record XLoggingSettings
{
    [DataMember]
    public int? LoggingLevel { get; init; }

    [DataMember]
    public bool? KeepLogs { get; init; }

    [DataMember]
    public int? KeepLogsDays { get; init; }
}
