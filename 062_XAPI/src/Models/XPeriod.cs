/*
 * A weekly span serialized as Period: a weekday plus start and stop times of day.
 */
using System.Runtime.Serialization;
using Microsoft.OData.Edm;

namespace XAPI.Models;

[DataContract(Name = "Period")]
public record XPeriod
{
    [DataMember] public DayOfWeek DayOfWeek { get; set; }

    [DataMember] public TimeOfDay Start { get; set; }

    [DataMember] public TimeOfDay Stop { get; set; }
}
