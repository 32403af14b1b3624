/*
 * Models a language entry whose text form is its name when one is set.
 */
namespace ConfigurationManagementModel;

public record LanguageItem(string? Code, string? Name)
{
    public LanguageItem() : this((string?)null, (string?)null) { }

    public override string ToString() =>
        Name ?? base.ToString();
}
