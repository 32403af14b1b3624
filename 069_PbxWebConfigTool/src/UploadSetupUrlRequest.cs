/*
 * Request that names a setup URL; model validation rejects it when Url is missing.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public sealed class UploadSetupUrlRequest
    {
        [Required]
        public string? Url { get; set; }
    }
}
