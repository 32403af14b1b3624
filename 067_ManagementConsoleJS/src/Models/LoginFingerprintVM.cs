/*
 * Client fingerprint sent with a login, read from camelCase JSON: a name and version as short
 * strings plus a required IsHuman flag.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public class LoginFingerprintVM
{
    [Required]
    [ShortString]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [Required]
    [ShortString]
    [JsonPropertyName("version")]
    public string Version { get; set; }

    [Required]
    [JsonPropertyName("isHuman")]
    public bool IsHuman { get; set; }
}
