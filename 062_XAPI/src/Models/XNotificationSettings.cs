using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XNotificationSettings.
/// </summary>
[DataContract(Name = "NotificationSettings")]
public class XNotificationSettings
{
    /// <summary>
    /// The fake ID of this instance.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Key]
    [Validators.LongString]
    public string FakeId { get; set; }

    /// <summary>
    /// Defines if MailServerType can be edited in the admin interface.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// The value is not subject to change by the user.
    /// </remarks>
    [DataMember]
    public bool? CanEditMailServerType { get; set; }

    /// <summary>
    /// Mail server type to use for emailing notifications.
    /// Custom SMTP value is required in order to set and edit the following prameters:
    /// MailServer, MailUser, MailPassword.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "XMailServerType".
    /// </remarks>
    [DataMember]
    public XMailServerType? MailServerType { get; set; }

    /// <summary>
    /// Use SSL when communicating with the SMTP server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? MailSslEnabled { get; set; }

    /// <summary>
    /// The SMTP server name or IP address and optional port number, i.e "host:port".
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    [Validators.UriWithPort]
    public string MailServer { get; set; }

    /// <summary>
    /// The address that will appear in the From field of the email.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.Email]
    public string MailAddress { get; set; }

    /// <summary>
    /// The username to use when authenticating with the SMTP server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    public string MailUser { get; set; }

    /// <summary>
    /// The password to use when authenticating with the SMTP server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    public ConcealedPassword MailPassword { get; set; }

    /// <summary>
    /// Defines if EmailAddresses can be edited in the admin interface.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// The value is not subject to change by the user.
    /// </remarks>
    [DataMember]
    public bool? CanEditEmailAddresses { get; set; }

    /// <summary>
    /// A comma separated list of email addresses that will receive the notifications.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    [Validators.EmailList]
    public string EmailAddresses { get; set; }

    /// <summary>
    /// Receive a notification when an emergency number has been dialed.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyEmergencyNumberDialed { get; set; }

    /// <summary>
    /// Receive a notification when a trunk status has changed.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyTrunkStatusChanged { get; set; }

    /// <summary>
    /// Receive a notification when a trunk failover has occurred.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyTrunkFailover { get; set; }

    /// <summary>
    /// Receive a notification if there are errors with a carrier connection.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyTrunkError { get; set; }

    /// <summary>
    /// Receive a notification if a new extension has been added.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyExtensionAdded { get; set; }

    /// <summary>
    /// Receive a notification when the maximum number of concurrent
    /// calls / registered users has been reached.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyLicenseLimit { get; set; }

    /// <summary>
    /// Receive a notification when an IP address has been blocked after
    /// multiple failed registration attempts.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyIPBlocked { get; set; }

    /// <summary>
    /// Receive a notification when a request has been blocked
    /// after multiple failed attempts.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyRequestAntiHacked { get; set; }

    /// <summary>
    /// Receive a notification if the network interface disconnects.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyNetworkError { get; set; }

    /// <summary>
    /// A STUN server could not be contacted.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifySTUNError { get; set; }

    /// <summary>
    /// Receive a notification when hard drive space is running low.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyStorageLimit { get; set; }

    /// <summary>
    /// A rule within Outbound rules denied the call.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyCallDenied { get; set; }

    /// <summary>
    /// A new version is available to download.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyUpdatesAvailable { get; set; }

    /// <summary>
    /// The service has stopped working and been forced to restart.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyServiceStopped { get; set; }

    /// <summary>
    /// Receive a notification when a scheduled backup is triggered.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifySuccessScheduledBackups { get; set; }

    /// <summary>
    /// Notify when voicemail quota is reached.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyWhenVoicemailQuotaReached { get; set; }

    /// <summary>
    /// The percentage of the voicemail quota at which the notification occurs.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Range(0, 100)]
    public int? VoicemailQuotaPercentage { get; set; }

    /// <summary>
    /// Notify when recordings quota is reached.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifyWhenRecordingsQuotaReached { get; init; }

    /// <summary>
    /// The percentage of the recordings quota at which the notification occurs.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Range(0, 100)]
    public int? RecordingsQuotaPercentage { get; init; }

    /// <summary>
    /// Send system owner notifications to receivers.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? NotifySystemOwners { get; init; }
}
