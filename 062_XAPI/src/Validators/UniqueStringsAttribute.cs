/*
 * Reports a duplicate when a string collection holds repeated values. With ignoreCase,
 * current-culture case-insensitive rules apply, so ["A","a"] fails. A non-null value that is not a
 * string collection is also reported as a duplicate; null passes.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace XAPI.Validators;

internal sealed class UniqueStringsAttribute(bool ignoreCase = false) : ValidationAttribute
{
    private readonly StringComparer? _comparer = (ignoreCase ? StringComparer.CurrentCultureIgnoreCase : null);

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value != null && (value is not IEnumerable<string> strings || strings.ToImmutableHashSet(_comparer).Count != strings.Count()))
        {
            return new ValidationResult("WARNINGS.XAPI.DUPLICATE");
        }

        return ValidationResult.Success!;
    }
}
