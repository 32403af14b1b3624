/*
 * Passes any non-string value and the empty string. Any other string must parse with
 * Guid.TryParse, or it fails with the invalid key.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> for Guid.
/// </summary>
public sealed class GuidAttribute : ValidationAttribute
{
    public GuidAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    /// <inheritdoc/>
    public override bool IsValid(object? value)
        => value is not string str || str == "" || Guid.TryParse(str, out _);
}
