/*
 * Office-hours settings as a record: working and break schedules, a time zone id, the system
 * language and at most 100 holidays.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// This class represents the "OfficeHours" JSON type.
/// </summary>
[DataContract(Name = "OfficeHours")]
public record XOfficeHours
{
    [DataMember]
    public XSchedule Hours { get; set; }

    [DataMember]
    public XSchedule BreakTime { get; set; }


    [DataMember]
    [TimeZoneId]
    public string TimeZoneId { get; set; }

    /// <summary>
    /// Init-only: set it in an initializer or a with expression, never afterward.
    /// </summary>
    [DataMember]
    [ShortString]
    [ConverterIgnore]
    public string SystemLanguage { get; init; }

    [DataMember]
    [ConverterIgnore]
    [MaxLength(100)]
    public XHoliday[] OfficeHolidays { get; set; }
}
