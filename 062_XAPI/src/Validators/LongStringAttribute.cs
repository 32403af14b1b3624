/*
 * Applies PrintableAttribute's checks with the length limit set to 255, by passing
 * MaxLongStringLength to the base constructor.
 */
using _BRIVOLIA.ExtensionUtils.Validators;

namespace XAPI.Validators;

/// <summary>
/// <see cref="PrintableAttribute"/> for strings with a max length of 255 chars.
/// </summary>
public sealed class LongStringAttribute : PrintableAttribute
{
    /// <summary>
    /// The max length allowed for a long string.
    /// </summary>
    public const int MaxLongStringLength = 255;

    public LongStringAttribute() : base(MaxLongStringLength)
    {
    }
}
