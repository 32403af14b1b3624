/*
 * Filter named "ActivityLogsFilter" with an optional list of extensions. Each entry must give an
 * extension number and its call IDs.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "ActivityLogsFilter")]
public class XActivityLogsFilter
{
    [DataMember]
    public ExtensionFilter[]? Extensions { get; init; }
}

public class ExtensionFilter
{
    public required string Number { get; init; }

    public required string[] CallIds { get; init; }
}
