/*
 * Accepts a TimeSpan from zero to exactly one day, both ends included, so a negative span or
 * 1.00:00:01 fails; non-TimeSpan values, including null, pass.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal sealed class TimeSpanAttribute : ValidationAttribute
{
    public TimeSpanAttribute()
    {
        ErrorMessage = "WARNINGS.XAPI.INVALID";
    }

    public override bool IsValid(object value)
    {
        if (value is TimeSpan timeSpan)
        {
            return timeSpan >= TimeSpan.Zero && timeSpan <= TimeSpan.FromDays(1.0);
        }
        return true;
    }
}
