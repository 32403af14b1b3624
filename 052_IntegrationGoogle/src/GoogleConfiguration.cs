/*
 * Holds the general integration settings (project, customer, user sync and captcha) that are
 * stored as JSON, and gives a copy whose nested settings objects are separate from the source.
 */
using Integration.Google.Configuration;
using System.Text.Json.Serialization;

namespace Integration.Google;

#nullable disable

public record GoogleConfiguration

{
    public GoogleConfiguration()
    {
        CustomerId = string.Empty;
    }

    [JsonPropertyName("ProjectId")]
    public string ProjectId { get; set; }

    [JsonPropertyName("CustomerId")]
    public string CustomerId { get; set; }

    [JsonPropertyName("UserSyncConfiguration")]
    public UserSyncConfiguration UserSyncConfiguration { get; set; } = new();

    [JsonPropertyName("Recaptcha")]
    public RecaptchaConfiguration RecaptchaConfiguration { get; set; } = new();

    /// <summary>
    /// The nested settings are copied with their own with-expressions, so editing them on the clone
    /// leaves the original untouched; both must be non-null, since a with-expression on null
    /// throws.
    /// </summary>
    public GoogleConfiguration DeepClone()
    {
        return this with
        {
            UserSyncConfiguration = UserSyncConfiguration with { SelectedUsers = new HashSet<string>(UserSyncConfiguration.SelectedUsers, UserSyncConfiguration.SelectedUsers.Comparer) },
            RecaptchaConfiguration = RecaptchaConfiguration with { }
        };
    }
}

#nullable enable
