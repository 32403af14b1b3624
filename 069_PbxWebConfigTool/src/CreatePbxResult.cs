/*
 * Outcome of creating the PBX. Because this is a struct, an unset value has every flag false and a
 * null error.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public struct CreatePbxResult
    {
        [Required]
        public bool Success { get; set; }

        [Required]
        public bool SetupInProgress { get; set; }

        [Required]
        public bool WrongResellerId { get; set; }

        public string? GetResellerError { get; set; }
    }
}
