/*
 * Maps a notification's encryptedContent block from JSON, holding the encrypted payload, its
 * signature, the encrypted key and the identifying details of the certificate used, all as
 * strings.
 */
using System.Text.Json.Serialization;

namespace Integration.Microsoft365.Notifications.Models;

public class EncryptedContent
{
    [JsonPropertyName("data")]
    public string? Data { get; set; }

    [JsonPropertyName("dataSignature")]
    public string? DataSignature { get; set; }

    [JsonPropertyName("dataKey")]
    public string? DataKey { get; set; }

    [JsonPropertyName("encryptionCertificateId")]
    public string? EncryptionCertificateId { get; set; }

    [JsonPropertyName("encryptionCertificateThumbprint")]
    public string? EncryptionCertificateThumbprint { get; set; }
}
