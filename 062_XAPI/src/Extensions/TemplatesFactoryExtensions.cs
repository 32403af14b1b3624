/*
 * Lists and finds the trunk templates the API exposes. Lookup by name tries voice provider, then
 * messaging provider, then gateway templates, and the first match wins.
 */
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace XAPI.Extensions;

internal static class TemplatesFactoryExtensions
{
    public static IEnumerable<Template> GetXapiSupportedTrunkTemplates(this ITemplatesFactory providers)
    {
        // The listing joins provider templates and message templates only.
        return providers.Providers.Concat(providers.MessageTemplates);
    }

    public static Template? GetXapiSupportedTrunkTemplate(this ITemplatesFactory providers, string? template)
    {
        return providers.GetVoipProviderTemplate(template) ??
               providers.GetMessagingProviderTemplate(template) ??
               providers.GetGatewayTemplate(template);
    }
}
