/*
 * Sets only the shared invalid message key; it defines no check itself.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal sealed class UriWithPortAttribute : ValidationAttribute
{
    public UriWithPortAttribute()
    {
        ErrorMessage = "WARNINGS.XAPI.INVALID";
    }
}
