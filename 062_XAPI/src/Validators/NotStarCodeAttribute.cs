/*
 * RegularExpressionAttribute needs the pattern to match the whole string, so any asterisk fails,
 * as in *12. An empty string passes.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

/// <summary>
/// RegexAttribute for NotStarCodeAttribute:
/// </summary>
internal sealed class NotStarCodeAttribute : RegularExpressionAttribute
{
    public NotStarCodeAttribute() : base("[^*]+") => this.ErrorMessage = "WARNINGS.XAPI.INVALID";
}
