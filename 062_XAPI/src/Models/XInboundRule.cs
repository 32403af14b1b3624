/*
 * Describes one inbound call routing rule as the management API sends and receives it. It holds
 * which calls it matches, the trunk it applies to, and a schedule that picks between office-hours
 * and after-hours destinations, with a separate destination for holidays. The two Alter flags
 * decide whether the after-hours and holiday destinations take part at all.
 */
using System.Text.Json.Serialization;

using SOLLAVEX.Configuration;
using XAPI.Validators;
using XAPI.Serialization;
using System.Runtime.Serialization;

namespace XAPI.Models
{
  /// <summary>
  /// As a record, two rules compare equal when all their property values match, including those
  /// inherited from XSnapshot.
  /// </summary>
  [DataContract(Name = "InboundRule")]
  public record XInboundRule : XSnapshot
  {
    [DataMember]
    [ShortString]
    public string? CustomData { get; set; }

    [DataMember]
    [ShortString]
    public string? Data { get; set; }


    /// <summary>
    /// Rule Name.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? RuleName { get; set; }

    /// <summary>
    /// The call type of the inbound rule.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public RuleCallTypeType? CallType { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XSchedule? Hours { get; set; }

    [DataMember]
    [ConverterIgnore]
    public RuleConditionType? Condition { get; set; }


    /// <summary>
    /// Both Alter flags are nullable, so an unset flag stays distinct from an explicit false.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public bool? AlterDestinationDuringOutOfOfficeHours { get; set; }

    [DataMember]
    [ConverterIgnore]
    public bool? AlterDestinationDuringHolidays { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XDestination? OfficeHoursDestination { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XDestination? OutOfOfficeHoursDestination { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XDestination? HolidaysDestination { get; set; }

    [DataMember]
    [ConverterIgnore]
    public XPeer? TrunkDN { get; set; }
  }
}
