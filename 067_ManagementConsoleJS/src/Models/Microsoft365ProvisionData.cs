/*
 * Provisioning settings for the Microsoft 365 integration, read from camelCase JSON. The
 * application and tenant ids must pass Guid validation. The certificate, permissions and username
 * are required, and the username must also be a long string.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public class Microsoft365ProvisionData
{
    [Required]
    [Guid]
    [JsonPropertyName("applicationId")]
    public string ApplicationId { get; set; }

    [Required]
    [Guid]
    [JsonPropertyName("tenantId")]
    public string TenantId { get; set; }

    [Required]
    [JsonPropertyName("certificate")]
    public string Certificate { get; set; }

    [Required]
    [JsonPropertyName("permissions")]
    public string[] Permissions { get; set; }

    [Required]
    [JsonPropertyName("username")]
    [LongString]
    public string Username { get; set; }
}
