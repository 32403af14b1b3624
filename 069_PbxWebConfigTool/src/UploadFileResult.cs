/*
 * Outcome of a file upload. It holds a validity flag, an error key and its parameters, plus
 * optional StepCode and Name values.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public sealed class UploadFileResult
    {
        [Required]
        public required bool IsValid { get; init; }

        public required string? ErrorMessage { get; init; }

        public required object? ErrorParams { get; init; }

        public string? StepCode { get; set; }
        
        public string? Name { get; set; }

        public static UploadFileResult Successed()
            => new()
            {
                IsValid = true,
                ErrorMessage = null,
                ErrorParams = null,
            };


        /// <summary>
        /// errorParams is passed through unchanged. Both factories leave StepCode and Name null;
        /// because these two properties have setters, callers can assign them after creation.
        /// </summary>
        public static UploadFileResult Failed(string errorMessage, object? errorParams = null)
            => new()
            {
                IsValid = false,
                ErrorMessage = errorMessage,
                ErrorParams = errorParams,
            };
    }
}
