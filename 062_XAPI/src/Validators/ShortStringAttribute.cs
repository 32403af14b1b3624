/*
 * Applies PrintableAttribute's checks with the length limit set to 50, by passing
 * MaxShortStringLength to the base constructor.
 */
using _BRIVOLIA.ExtensionUtils.Validators;

namespace XAPI.Validators;

/// <summary>
/// <see cref="PrintableAttribute"/> for strings with a max length of 50 chars.
/// </summary>
public sealed class ShortStringAttribute : PrintableAttribute
{
    /// <summary>
    /// The max length allowed for a short string.
    /// </summary>
    public const int MaxShortStringLength = 50;

    public ShortStringAttribute() : base(MaxShortStringLength)
    {
    }
}
