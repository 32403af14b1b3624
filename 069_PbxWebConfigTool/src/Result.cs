/*
 * Base class for API results, with a required Success flag and an optional error message.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public abstract class Result
    {
        [Required]
        public required bool Success { get; init; }

        public required string? ErrorMessage { get; init; }
    }
}
