/*
 * A user (extension) as the API shows it: name, e-mail and mobile, voicemail, recording, forwarding,
 * phones, greetings, sign-in and integration switches. FirstName, LastName, EmailAddress, Enabled and
 * Internal are copied to and from the extension by ModelConverter; the other settings are read and
 * written by UsersReaderService and UsersWriterService (ConverterIgnore). Every setting is nullable,
 * so a PATCH changes only what it names.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;
using XAPI.Serialization;
using XAPI.Validators;
using _BRIVOLIA.AuditLog;

namespace XAPI.Models;

/// <summary>
/// Derives from XClickToCall, so it also carries that record's members; the properties are
/// init-only, so a changed copy is made with a with-expression rather than by assignment.
/// </summary>
[DataContract(Name = "User")]
public record XUser : XClickToCall
{
    [DataMember]
    [ShortString]
    public string? FirstName { get; init; }

    [DataMember]
    [ShortString]
    public string? LastName { get; init; }

    /// <summary>
    /// Email checks the address format and MaxLength caps it at 255 characters; both accept null,
    /// so leaving the address out of a PATCH passes validation.
    /// </summary>
    [DataMember]
    [Email, MaxLength(255)]
    public string? EmailAddress { get; init; }

    [DataMember, ConverterIgnore]
    public string? DisplayName { get; init; }

    [DataMember, ConverterIgnore]
    [ShortString]
    public string? Mobile { get; init; }

    [DataMember]
    public bool? Enabled { get; init; }

    [DataMember]
    public bool? Internal { get; init; }

    [DataMember, ConverterIgnore]
    public bool? IsRegistered { get; init; }

    [DataMember, ConverterIgnore]
    public string? CurrentProfileName { get; init; }

    [DataMember, ConverterIgnore]
    public int? PrimaryGroupId { get; init; }

    [DataMember, ConverterIgnore]
    [ShortString]
    public string? Language { get; init; }

    [DataMember, ConverterIgnore]
    public string? PromptSet { get; init; }

    [DataMember, ConverterIgnore]
    public string? ContactImage { get; init; }

    [DataMember, ConverterIgnore]
    public XUserTag[]? Tags { get; init; }

    /// <summary>
    /// AuditIgnore keeps the three passwords out of audit records, but they are still DataMembers,
    /// so they are still serialized.
    /// </summary>
    [DataMember, ConverterIgnore]
    [AuditIgnore]
    public string? AccessPassword { get; init; }

    [DataMember, ConverterIgnore]
    [AuditIgnore]
    public string? AuthPassword { get; init; }

    [DataMember, ConverterIgnore]
    [AuditIgnore]
    public string? DeskphonePassword { get; init; }

    [DataMember, ConverterIgnore]
    public SRTPModeType? SRTPMode { get; init; }

    [DataMember, ConverterIgnore]
    public bool? PbxDeliversAudio { get; init; }

    /// <summary>
    /// Enable2FA and Require2FA are separate nullable flags, so a PATCH may set either one without
    /// the other.
    /// </summary>
    [DataMember, ConverterIgnore]
    public bool? Enable2FA { get; init; }

    [DataMember, ConverterIgnore]
    public bool? Require2FA { get; init; }

    [DataMember, ConverterIgnore]
    public bool? MyPhoneAllowDeleteRecordings { get; init; }

    [DataMember, ConverterIgnore]
    public bool? MyPhoneHideForwardings { get; init; }

    [DataMember, ConverterIgnore]
    public bool? MyPhonePush { get; init; }

    /// <summary>
    /// The MyPhone flags are independent booleans, so MyPhoneShowRecordings and
    /// MyPhoneAllowDeleteRecordings, for example, may be set in any combination.
    /// </summary>
    [DataMember, ConverterIgnore]
    public bool? MyPhoneShowRecordings { get; init; }

    /// <summary>
    /// RecordCalls, RecordExternalCallsOnly and RecordEmailNotify are separate flags; the class
    /// does not make the latter two depend on the first.
    /// </summary>
    [DataMember, ConverterIgnore]
    public bool? RecordCalls { get; init; }

    [DataMember, ConverterIgnore]
    public bool? RecordExternalCallsOnly { get; init; }

    [DataMember, ConverterIgnore]
    public bool? RecordEmailNotify { get; init; }

    [DataMember, ConverterIgnore]
    public bool? AllowOwnRecordings { get; init; }

    /// <summary>
    /// Office hours come in two forms here: OfficeHoursProps as an array of OfficeHoursBits values,
    /// and Hours and BreakTime as XSchedule objects.
    /// </summary>
    [DataMember, ConverterIgnore]
    public OfficeHoursBits[]? OfficeHoursProps { get; init; }

    [DataMember, ConverterIgnore]
    public XSchedule? Hours { get; init; }

    [DataMember, ConverterIgnore]
    public XSchedule? BreakTime { get; init; }

    [DataMember, ConverterIgnore]
    [ShortString]
    public string? WebMeetingFriendlyName { get; init; }

    [DataMember, ConverterIgnore]
    public bool? WebMeetingApproveParticipants { get; init; }

    [DataMember, ConverterIgnore]
    public bool? SendEmailMissedCalls { get; init; }

    /// <summary>
    /// VMEnabled and the VM members after it hold the voicemail settings; VMEmailOptions and
    /// VMPlayMsgDateTime take enum values rather than flags.
    /// </summary>
    [DataMember, ConverterIgnore]
    public bool? VMEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public VMEmailOptionsType? VMEmailOptions { get; init; }

    /// <summary>
    /// The voicemail PIN is a string, so leading zeros survive, and AuditIgnore keeps it out of
    /// audit records.
    /// </summary>
    [DataMember, ConverterIgnore]
    [AuditIgnore]
    public string? VMPIN { get; init; }

    [DataMember, ConverterIgnore]
    public bool? VMPlayCallerID { get; init; }

    [DataMember, ConverterIgnore]
    public VMPlayMsgDateTimeType? VMPlayMsgDateTime { get; init; }

    [DataMember, ConverterIgnore]
    public bool? VMDisablePinAuth { get; init; }

    /// <summary>
    /// Blfs is one string rather than an array, so whatever list it holds is encoded within that
    /// single string.
    /// </summary>
    [DataMember, ConverterIgnore]
    public string? Blfs { get; init; }

    [DataMember, ConverterIgnore]
    public bool? HideInPhonebook { get; init; }

    [DataMember, ConverterIgnore]
    public bool? PinProtected { get; init; }

    /// <summary>
    /// PinProtectTimeout has no range attribute here, so model validation accepts any int, zero and
    /// negative values included.
    /// </summary>
    [DataMember, ConverterIgnore]
    public int? PinProtectTimeout { get; init; }

    [DataMember, ConverterIgnore]
    public bool? CallScreening { get; init; }

    [DataMember, ConverterIgnore]
    public bool? AllowLanOnly { get; init; }

    /// <summary>
    /// The Microsoft 365 and Google switches are one flag per feature, so calendar, contacts and
    /// sign-in can each be on or off alone.
    /// </summary>
    [DataMember, ConverterIgnore]
    public bool? MS365CalendarEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public bool? MS365ContactsEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public bool? MS365SignInEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public bool? MS365TeamsEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public bool? GoogleContactsEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public bool? GoogleCalendarEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public bool? GoogleSignInEnabled { get; init; }

    [DataMember, ConverterIgnore]
    public bool? EnableHotdesking { get; init; }

    [DataMember, ConverterIgnore]
    public string? HotdeskingAssignment { get; init; }

    [DataMember, ConverterIgnore]
    [LongString]
    public string? EmergencyAdditionalInfo { get; init; }

    [DataMember, ConverterIgnore]
    public string? EmergencyLocationId { get; init; }

    [DataMember, ConverterIgnore]
    public SOLLAVEX.Configuration.QueueStatusType? QueueStatus { get; init; }

    /// <summary>
    /// Greetings, forwarding profiles, exceptions and phones are arrays; null leaves that
    /// collection as it is, while an empty array is a distinct value.
    /// </summary>
    [DataMember, ConverterIgnore]
    public XGreeting[]? Greetings { get; init; }

    [DataMember, ConverterIgnore]
    public XForwardingProfile[]? ForwardingProfiles { get; init; }

    [DataMember, ConverterIgnore]
    public XExtensionRule[]? ForwardingExceptions { get; init; }

    [DataMember, ConverterIgnore]
    public XPhone[]? Phones { get; init; }
}
