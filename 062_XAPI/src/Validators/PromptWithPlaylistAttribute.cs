/*
 * Extends ValidPathAttribute so that a named pipe path is accepted without the base path checks.
 * Every other value goes to the base validation.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures
/// the string value is a path to a file that does exists and is located
/// either in <see cref="Constants.AudioFilesFolder"/> or <see cref="Constants.AnimationFilesFolder"/>,
/// or is a named pipe path
/// </summary>
 internal sealed class PromptWithPlaylistAttribute : ValidPathAttribute
 {
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        var path = value as string;
            // The prefix test is ordinal and case-sensitive, so a path that starts with \\.\PIPE\
            // still goes through the base checks.
            if (!string.IsNullOrEmpty(path) && path.StartsWith("\\\\.\\pipe\\", StringComparison.Ordinal))
            {
            return ValidationResult.Success;
            }
        return base.IsValid(value, validationContext);
    }
 }
