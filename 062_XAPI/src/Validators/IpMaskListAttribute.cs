/*
 * Null passes. Any other value must be a sequence of strings in which every entry converts from
 * CIDR notation through TryConvertCidrToIpMask. An empty list passes, because All is true for no
 * entries, while a value of any other type fails.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections;
using ExtensionUtils;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> for a list of IP masks in CIDR notation.
/// </summary>
internal sealed class IpMaskListAttribute : ValidationAttribute
{        
    public IpMaskListAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    /// <inheritdoc/>
    public override bool IsValid(object? value)
        => value is not null ? ((value is IEnumerable<string> list) && list.All(value => IpAddressFuncs.TryConvertCidrToIpMask(value, out _))) : true;
}
