/*
 * Holds a token reply whose JSON names use snake case. [Required] marks every field for model
 * validation, and the required modifier also forces TokenType and AccessToken to be set when the
 * object is built.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ManagementConsoleJS.Models;

public class TokenResponse
{
    [Required]
    [JsonPropertyName("token_type")]
    public required string TokenType { get; set; }

    [Required]
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [Required]
    [JsonPropertyName("access_token")]
    public required string AccessToken { get; set; }
    
    [Required]
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; }
}
