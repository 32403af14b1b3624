/*
 * Summarizes stored firmware as a file count, a total size and the file names. Every member is
 * nullable, so any may be absent.
 */
using System.Runtime.Serialization;
using SOLLAVEX.Configuration;
using XAPI.Serialization;

namespace XAPI.Models;

[DataContract(Name = "FirmwareState")]
public record XFirmwareState
{
    [DataMember] public string? Id { get; set; }

    [DataMember] public int? Count { get; set; }

    [DataMember] public long? TotalSize { get; set; }

    [DataMember] public string[]? FileNames { get; set; }
}
