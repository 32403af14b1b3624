/*
 * Defines the queue settings exchanged by the API as a record that extends XClickToCall and
 * implements IRouter, so it carries those members as well as its own. Every setting is nullable
 * and defaults to null, which lets a payload supply only some of them. Limits are enforced through
 * data-annotation attributes; the standard ones, Range and MaxLength, let a null value pass and
 * check only values that are present. Most members are init-only, fixed once the object is built,
 * and only the four route members keep public setters.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using SOLLAVEX.Configuration;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// As a record, XQueue compares by value, and a with-expression yields a copy with chosen settings
/// changed, which is the usual way to alter init-only members.
/// </summary>
[DataContract(Name = "Queue")]
public record XQueue : XClickToCall, IRouter
{
    [DataMember(Name = "Name")]
    [ShortString]
    public string? Name { get; init; }

    [DataMember(Name = "IsRegistered")]
    [ConverterIgnore]
    public bool? IsRegistered { get; init; }

    [DataMember(Name = "PollingStrategy")]
    public PollingStrategyType? PollingStrategy { get; init; } = null;

    /// <summary>
    /// The upper bound equals ushort's maximum, so only the floor matters: 4 fails validation and 5
    /// passes.
    /// </summary>
    [DataMember(Name = "RingTimeout")]
    [Range(5, 65535)]
    public ushort? RingTimeout { get; init; } = null;

    /// <summary>
    /// No Range here, so any ushort from 0 to 65535 is accepted, zero included.
    /// </summary>
    [DataMember(Name = "MasterTimeout")]
    public ushort? MasterTimeout { get; init; } = null;

    [DataMember(Name = "SLATime")]
    [ConverterIgnore]
    public int? SLATime { get; init; } = null;

    [DataMember(Name = "AnnounceQueuePosition")]
    public bool? AnnounceQueuePosition { get; init; } = null;

    /// <summary>
    /// Accepts 10 through 1800, so 9 or 1801 fails validation.
    /// </summary>
    [DataMember(Name = "AnnouncementInterval")]
    [Range(10, 1800)]
    public ushort? AnnouncementInterval { get; init; } = null;

    /// <summary>
    /// Typed int, unlike the ushort timeouts, so Range is what keeps it within 0 to 65535; -1 or
    /// 65536 fails.
    /// </summary>
    [DataMember(Name = "WrapUpTime")]
    [ConverterIgnore]
    [Range(0, 65535)]
    public int? WrapUpTime { get; init; } = null;

    [DataMember(Name = "MaxCallersInQueue")]
    [ConverterIgnore]
    [Range(0, 65535)]
    public int? MaxCallersInQueue { get; init; } = null;

    [DataMember(Name = "PriorityQueue")]
    [ConverterIgnore]
    public bool? PriorityQueue { get; init; } = null;

    [DataMember(Name = "EnableIntro")]
    public bool? EnableIntro { get; init; } = null;

    [DataMember(Name = "IntroFile")]
    [LongString]
    [ConverterIgnore]
    [ValidPath]
    public string? IntroFile { get; init; } = null;

    [DataMember(Name = "OnHoldFile")]
    [LongString]
    [ConverterIgnore]
    [PromptWithPlaylist]
    public string? OnHoldFile { get; init; } = null;

    [DataMember(Name = "GreetingFile")]
    [ConverterIgnore]
    [ValidPath]
    public string? GreetingFile { get; init; } = null;

    [DataMember(Name = "PlayFullPrompt")]
    [ConverterIgnore]
    public bool? PlayFullPrompt { get; init; } = null;

    [DataMember(Name = "Agents")]
    [QueueAgents]
    [ConverterIgnore]
    public XQueueAgent[]? Agents { get; init; } = null;

    [DataMember(Name = "Managers")]
    [QueueManagers]
    [ConverterIgnore]
    public XQueueManager[]? Managers { get; init; } = null;

    [DataMember(Name = "ForwardNoAnswer")]
    [ConverterIgnore]
    public XDestination? ForwardNoAnswer { get; init; } = null;

    [DataMember(Name = "PromptSet")]
    [ShortString]
    [ConverterIgnore]
    public string? PromptSet { get; init; } = null;

    [DataMember(Name = "TypeOfChatOwnershipType")]
    [ConverterIgnore]
    public TypeOfChatOwnershipType? TypeOfChatOwnershipType { get; init; } = null;

    [DataMember(Name = "Recording")]
    [ConverterIgnore]
    public XQueueRecording? Recording { get; init; } = null;

    [DataMember(Name = "CallbackEnableTime")]
    [ConverterIgnore]
    public int? CallbackEnableTime { get; init; } = null;

    [DataMember(Name = "CallbackPrefix")]
    [LongString]
    [ConverterIgnore]
    public string? CallbackPrefix { get; init; } = null;

    /// <summary>
    /// MaxLength on an array counts its entries: 16 codes pass and 17 fail.
    /// </summary>
    [DataMember(Name = "NotifyCodes")]
    [ConverterIgnore]
    [MaxLength(16)]
    public QueueNotifyCode[]? NotifyCodes { get; init; } = null;

    [DataMember(Name = "ResetStatisticsScheduleEnabled")]
    [ConverterIgnore]
    public bool? ResetStatisticsScheduleEnabled { get; init; } = null;

    [DataMember(Name = "ResetQueueStatisticsSchedule")]
    [ConverterIgnore]
    public XResetQueueStatisticsSchedule? ResetQueueStatisticsSchedule { get; init; } = null;

    [DataMember(Name = "AgentAvailabilityMode")]
    [ConverterIgnore]
    public bool? AgentAvailabilityMode { get; init; } = null;

    /// <summary>
    /// These routes use set instead of init, so code holding the record can replace them after
    /// construction.
    /// </summary>
    [DataMember(Name = "OfficeRoute")]
    [ConverterIgnore]
    public XRoute? OfficeRoute { get; set; } = null;

    [DataMember(Name = "OutOfOfficeRoute")]
    [ConverterIgnore]
    public XRoute? OutOfOfficeRoute { get; set; } = null;

    [DataMember(Name = "BreakRoute")]
    [ConverterIgnore]
    public XRoute? BreakRoute { get; set; } = null;

    [DataMember(Name = "HolidaysRoute")]
    [ConverterIgnore]
    public XRoute? HolidaysRoute { get; set; } = null;
}
