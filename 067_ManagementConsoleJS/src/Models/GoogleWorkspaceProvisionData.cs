/*
 * Provisioning settings for the Google Workspace integration, read by System.Text.Json from
 * camelCase property names. The project and customer ids are required long strings. The five
 * switches are required booleans. The key, no-reply address and bucket are optional.
 */
using _BRIVOLIA.ExtensionUtils.Validators;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public class GoogleWorkspaceProvisionData
{
    [Required]
    [LongString]
    [JsonPropertyName("projectId")]
    public string ProjectId { get; set; }

    [Required]
    [LongString]
    [JsonPropertyName("customerId")]
    public string CustomerId { get; set; }

    /// <summary>
    /// As a non-nullable bool, an absent switch binds as false and still passes Required.
    /// </summary>
    [Required]
    [JsonPropertyName("usersSynchronization")]
    public bool UserSyncEnabled { get; set; }

    [Required]
    [JsonPropertyName("personalContactsSync")]
    public bool PersonalContactsSyncEnabled { get; set; }

    [Required]
    [JsonPropertyName("useCalendarEventsAsPresence")]
    public bool UseCalendarEventsAsPresence { get; set; }

    /// <summary>
    /// Optional, unlike the ids; checked by the Printable validator with 8000 as its argument.
    /// </summary>
    [Printable(8000)]
    [JsonPropertyName("serviceAccountKey")]
    public string ServiceAccountKey { get; set; }

    [Required]
    [JsonPropertyName("allowMail")]
    public bool AllowMail { get; set; }

    [Required]
    [JsonPropertyName("useTranscription")]
    public bool UseTranscription { get; set; }

    /// <summary>
    /// NoReplyEmail and BucketName may be omitted but must pass LongString when present.
    /// </summary>
    [LongString]
    [JsonPropertyName("noReplyEmail")]
    public string NoReplyEmail { get; set; }

    [LongString]
    [JsonPropertyName("bucketName")]
    public string BucketName { get; set; }
}
