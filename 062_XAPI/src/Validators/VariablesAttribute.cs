/*
 * Accepts a string-keyed dictionary of at most 16 entries whose keys and values are all non-null;
 * non-dictionary values pass.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal sealed class VariablesAttribute : ValidationAttribute
{
    public VariablesAttribute()
    {
        ErrorMessage = "WARNINGS.XAPI.INVALID";
    }

    public override bool IsValid(object value)
    {
        if (value is IDictionary<string, object> dictionary)
        {
            if (dictionary.Count <= 16)
            {
                // Keys must be shorter than 255 characters, so 254 is the maximum, while a value's
                // ToString text may reach 255.
                return dictionary.All((KeyValuePair<string, object> entry) => entry.Key != null && entry.Value != null && entry.Key.Length < 255 && entry.Value.ToString().Length <= 255);
            }

            return false;
        }
        return true;
    }
}
