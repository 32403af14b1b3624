/*
 * Holds a department's settings as a record whose every property is a nullable data member,
 * serialized under the contract name Group. Validation attributes cap string lengths, array sizes
 * and the custom prompt path. Record equality compares by value, but the array properties compare
 * by reference, so two groups with equal but separate member arrays are unequal.
 */
using System.Runtime.Serialization;
using SOLLAVEX.Configuration;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;
using XAPI.Serialization;

namespace XAPI.Models;

[DataContract(Name = "Group")]
public record XGroup : XClickToCall, IRouter
{
    [DataMember]
    [ShortString]
    public string? Name { get; init; }

    [DataMember]
    [ConverterIgnore]
    public bool? IsDefault { get; set; }

    [DataMember]
    [ConverterIgnore]
    public bool? HasMembers { get; set; }

    /// <summary>
    /// Init-only, as are Name and Language, so it can be changed only at creation or through a
    /// with-expression copy.
    /// </summary>
    [DataMember]
    public XUserGroup[]? Members { get; init; }

    [DataMember]
    [RightsCollection]
    public XRights[]? Rights { get; set; }

    [DataMember]
    public XSchedule? Hours { get; set; }

    [DataMember]
    public XSchedule? BreakTime { get; set; }

    [DataMember]
    public int? AnswerAfter { get; set; }

    [DataMember]
    public bool? AllowCallService { get; set; }

    /// <summary>
    /// MaxLength on an array counts elements, so validation rejects more than two flags.
    /// </summary>
    [DataMember]
    [MaxLength(2)]
    public CallHandlingFlags[]? CallHandlingMode { get; set; }

    [DataMember]
    public XDestination? CustomOperator { get; set; }

    [DataMember]
    public DateTimeOffset? LastLoginTime { get; set; }

    [DataMember]
    public GroupHoursMode? CurrentGroupHours { get; set; }

    [DataMember]
    [ShortString]
    public string? PromptSet { get; set; }

    [DataMember]
    [ValidPath]
    [LongString]
    public string? CustomPrompt { get; set; }

    [DataMember]
    [ShortString]
    public string? TimeZoneId { get; set; }

    [DataMember]
    public DateTime? OverrideExpiresAt { get; set; }

    [DataMember]
    public bool? OverrideHolidays { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XGroupProps? Props { get; set; }

    [DataMember]
    [ConverterIgnore]
    [MaxLength(100)]
    public XHoliday[]? OfficeHolidays { get; set; }

    [DataMember]
    public bool? DisableCustomPrompt { get; set; }
    
    [DataMember]
    public bool? GloballyVisible { get; set; }

    [DataMember]
    [ConverterIgnore]
    [ShortString]
    public string? Language { get; init; }

    /// <summary>
    /// Each period has its own route, and any of the four may be null independently.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public XRoute? OfficeRoute { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XRoute? OutOfOfficeRoute { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XRoute? BreakRoute { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XRoute? HolidaysRoute { get; set; }
}
