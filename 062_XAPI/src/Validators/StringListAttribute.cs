/*
 * Validates a string array property: at most maxArrayLength entries, no repeated values, and each
 * entry non-null, no longer than maxStringLength and not matched by the SanitizePrintable pattern.
 * Any value that is not a string array, including null, passes.
 */
using GenericUtilsNet;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

public class StringListAttribute : ValidationAttribute
{
    private readonly int maxArrayLength;

    private readonly int maxStringLength;

    public StringListAttribute(int maxArrayLength, int maxStringLength = 255)
    {
        ErrorMessage = "WARNINGS.XAPI.INVALID";
        this.maxArrayLength = maxArrayLength;
        this.maxStringLength = maxStringLength;
    }

    public override bool IsValid(object value)
    {
        if (value is string[] items)
        {
            if (items.Length > maxArrayLength)
            {
                return false;
            }

            // Duplicates are found by comparing the set size with the array length,
            // case-sensitively: ["a","a"] gives 1 against 2 and fails.
            if (items.ToImmutableHashSet().Count != items.Length)
            {
                return false;
            }

            foreach (string item in items)
            {
                if (item == null || item.Length > maxStringLength || GenericValidators.SanitizePrintable().IsMatch(item))
                {
                    return false;
                }
            }

            return true;
        }

        return true;
    }
}
