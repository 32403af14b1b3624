/*
 * Carries a password; model validation rejects the request when it is missing.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public sealed class DecryptRequest
    {
        [Required]
        public string? Password { get; set; }
    }
}
