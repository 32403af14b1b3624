/*
 * A record that carries the settings of a bulk user edit. Every setting is nullable or a reference
 * type, so a request can hold any subset of them. Serializers read and write the properties marked
 * DataMember, and DataAnnotations validation checks the size limits in the attributes.
 */
using System.Runtime.Serialization;
 
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

 
namespace XAPI.Models;
 
/// <summary>
/// The contract name makes serializers and the API schema expose this type as MultiEditUserData,
/// not by its C# name. As a record, two instances are equal when all their property values are
/// equal.
/// </summary>
[DataContract(Name = "MultiEditUserData")]
public record XMultiEditUserData
{
    [DataMember]
    [LongString]
    public string DisplayNumbers { get; set; }
    [DataMember]
    [LongString]
    public string Number { get; set; }
    [DataMember]
    public bool? MyPhoneShowRecordings { get; set; }
    [DataMember]
    public bool? MyPhoneAllowDeleteRecordings { get; set; }
    [DataMember]
    public bool? MyPhoneHideForwardings { get; set; }
    [DataMember]
    public bool? RecordCalls { get; set; }
    /// <summary>
    /// This and the other init-only properties can be assigned only while the object is being
    /// initialized, unlike the settable ones.
    /// </summary>
    [DataMember]
    public bool? AllowOwnRecordings { get; init; }
    [DataMember]
    public bool? RecordExternalCallsOnly { get; set; }
    [DataMember]
    public bool? RecordEmailNotify { get; set; }
    [DataMember]
    [LongString]
    public string Mobile { get; init; }
    [DataMember]
    public bool? SendEmailMissedCalls { get; init; }
    [DataMember]
    public bool? VMEnabled { get; init; }
    [DataMember]
    public SOLLAVEX.Configuration.VMEmailOptionsType? VMEmailOptions { get; init; }
    [DataMember]
    public bool? VMDisablePinAuth { get; set; }
    [DataMember]
    public bool? VMPlayCallerID { get; set; }
    [DataMember]
    public SOLLAVEX.Configuration.VMPlayMsgDateTimeType? VMPlayMsgDateTime { get; set; }
    /// <summary>
    /// On an array, MaxLength limits the number of elements, so a request with 17 greetings fails
    /// validation.
    /// </summary>
    [DataMember]
    [MaxLength(16)]
    public XGreeting[] Greetings { get; set; }
    [DataMember]
    [MaxLength(16)]
    public XForwardingProfile[] ForwardingProfiles { get; set; }
    /// <summary>
    /// Up to 100 exception rules are allowed, far more than the 16 forwarding profiles.
    /// </summary>
    [DataMember]
    [MaxLength(100)]
    public XExtensionRule[] ForwardingExceptions { get; set; }
    [DataMember]
    public XUserGroup[] Groups { get; init; }
    [DataMember]
    public bool? CanMoveForwardingExceptions { get; set; }
    /// <summary>
    /// Because Blfs is a single string, this limit counts characters, not keys.
    /// </summary>
    [DataMember]
    [MaxLength(10240)]
    public string Blfs { get; set; }
    [DataMember]
    public bool? Internal { get; init; }
    [DataMember]
    public bool? Enabled { get; init; }
    [DataMember]
    [ShortString]
    public string PromptSet { get; set; }
    [DataMember]
    public bool? HideInPhonebook { get; set; }
    [DataMember]
    public bool? PinProtected { get; set; }
    /// <summary>
    /// No range attribute is applied, so any int value, including zero or a negative, passes
    /// validation here.
    /// </summary>
    [DataMember]
    public int? PinProtectTimeout { get; set; }
    [DataMember]
    public bool? CallScreening { get; set; }
    [DataMember]
    public bool? AllowLanOnly { get; set; }
    [DataMember]
    public bool? MS365SignInEnabled { get; set; }
    [DataMember]
    public bool? MS365ContactsEnabled { get; set; }
    [DataMember]
    public bool? MS365CalendarEnabled { get; set; }
    [DataMember]
    public bool? MS365TeamsEnabled { get; set; }
    [DataMember]
    public bool? GoogleSignInEnabled { get; set; }
    [DataMember]
    public bool? GoogleContactsEnabled { get; set; }
    [DataMember]
    public bool? GoogleCalendarEnabled { get; set; }
    [DataMember]
    public bool? EnableHotdesking { get; set; }
    [DataMember]
    public SOLLAVEX.Configuration.SRTPModeType? SRTPMode { get; set; }
    [DataMember]
    public bool? PbxDeliversAudio { get; init; }
    [DataMember]
    [LongString]
    public string EmergencyLocationId { get; init; }
    [DataMember]
    [ShortString]
    public string EmergencyAdditionalInfo { get; init; }
    [DataMember]
    public XTranscriptionType? TranscriptionMode { get; set; }
}
