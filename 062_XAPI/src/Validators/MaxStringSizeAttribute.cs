/*
 * Rejects a string whose ASCII byte count is above a limit fixed where the attribute is applied,
 * and reports the file-too-large key.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> for limiting max size of a string in bytes.
/// </summary>
public sealed class MaxStringSizeAttribute : ValidationAttribute
{
    private readonly int _maxSizeInBytes;

    public MaxStringSizeAttribute(int maxSizeInBytes)
    {
        _maxSizeInBytes = maxSizeInBytes;
        ErrorMessage = "WARNINGS.XAPI.FILE_IS_TOO_LARGE";
    }

    /// <inheritdoc/>
    public override bool IsValid(object? value)
    {
        // For plain ASCII text this is one byte per character, so with a limit of 4 a
        // five-character string fails. Null and non-string values pass.
        if (value is string str && Encoding.ASCII.GetByteCount(str) > _maxSizeInBytes)
        {
            return false;
        }

        return true;
    }
}
