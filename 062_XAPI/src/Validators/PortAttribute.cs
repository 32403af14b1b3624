/*
 * Limits an integer to the inclusive range 0 to 65535 through RangeAttribute, which lets null
 * pass.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

/// <summary>
/// A <see cref="ValidationAttribute"/> that checks if a int is a valid ip port
/// </summary>
internal sealed class PortAttribute : RangeAttribute
{
    public PortAttribute() : base(0, 65535)
    {
    }
}
