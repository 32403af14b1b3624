/*
 * Builds a template's display name: the plain name for stock templates, or "name (file)" for
 * custom ones, e.g. "X100 (x100.xml)".
 */
namespace SOLLAVEX.Configuration.Templates;

public static class TemplateExtensions
{
    public static string GetDisplayName(this PhoneTemplate template)
    {
        return GetDisplayName(template.IsCustom, template.Name, template.ActualFileName);
    }

    public static string GetDisplayName(bool isCustom, string name, string actualFileName)
    {
        return isCustom ? $"{name} ({actualFileName})" : name;
    }

    public static bool IsSpecified(this FieldStatusType type) => Template.IsSpecified(type);
}
