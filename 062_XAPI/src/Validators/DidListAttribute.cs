/*
 * Every entry of a DID list must pass the Did check and be non-null; null and non-array values
 * pass.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

public sealed class DidListAttribute : ValidationAttribute
{
    private static readonly DidAttribute Did = new();

    public DidListAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string[] dids || dids.All(d => d != null && Did.IsValid(d));
}
