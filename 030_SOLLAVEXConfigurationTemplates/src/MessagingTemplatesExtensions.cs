/*
 * Extension methods look up messaging and trunk templates held by a templates factory: by country
 * key, by name within a country, by file name, or by provider type. Country lookups use the
 * MessageTemplatesByCountry dictionary, while file name and provider type lookups scan flat
 * collections and return null when nothing matches. Trunk lookups search Gateways, then Providers,
 * then MessageTemplates.
 */
using System.Linq;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates
{
	public static class MessagingTemplatesExtensions
	{
		public static IEnumerable<string> GetMessagingProviderCountries(this IMessagingTemplates templatesFactory)
		{
			return templatesFactory.MessageTemplatesByCountry.Keys;
		}

		public static IEnumerable<MessagingTemplate> GetMessagingProviderTemplates(this IMessagingTemplates templatesFactory, string country)
		{
			// An unknown country gives an empty sequence rather than an exception, so callers can
			// enumerate the result directly.
			if (!templatesFactory.MessageTemplatesByCountry.ContainsKey(country))
			{
				return [];
			}

			return templatesFactory.MessageTemplatesByCountry[country];
		}

		public static MessagingTemplate GetMessagingProviderTemplate(this IMessagingTemplates templatesFactory, string country, string name)
		{
			// Unlike the overload above, this throws KeyNotFoundException for an unknown country
			// and InvalidOperationException when no template there has exactly this name, compared
			// case-sensitively.
			return templatesFactory.MessageTemplatesByCountry[country].First(x => x.Name == name);
		}

		public static MessagingTemplate GetMessagingProviderTemplate(this IMessagingTemplates templatesFactory, string templateFilename)
		{
			// Matching ignores case under the current culture, and the result is null when no
			// template matches.
			return templatesFactory.MessageTemplates.FirstOrDefault(x => x.TemplateFilename.Equals(templateFilename, StringComparison.CurrentCultureIgnoreCase));
		}

		/// <summary>
		/// Looks for first matching template in /gateways, /providers and /messaging_templates (legacy location)
		/// </summary>
		/// <param name="templatesFactory"></param>
		/// <param name="templateFilename"></param>
		/// <returns></returns>
		public static MessagingTemplate? GetTrunkTemplate(this ITemplatesFactory templatesFactory, string templateFilename)
		{
			// Each ?? runs the next search only when the previous one returned null, so a file
			// name found in several collections resolves to its Gateways entry.
			return templatesFactory.Gateways.FirstOrDefault(template => templateFilename.Equals(template.TemplateFilename, StringComparison.OrdinalIgnoreCase)) ??
					templatesFactory.Providers.FirstOrDefault(template => templateFilename.Equals(template.TemplateFilename, StringComparison.OrdinalIgnoreCase)) ??
					templatesFactory.MessageTemplates.FirstOrDefault(template => templateFilename.Equals(template.TemplateFilename, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Looks for first matching template in /gateways, /providers and /messaging_templates (legacy location)
		/// </summary>
		/// <param name="templatesFactory"></param>
		/// <param name="provider"></param>
		/// <returns></returns>
		public static MessagingTemplate? GetTrunkTemplateByMessagingProvider(this ITemplatesFactory templatesFactory, string provider)
		{
			// The comparison is called on the argument, so templates whose MessagingProviderType
			// is null simply do not match.
			return templatesFactory.Gateways.FirstOrDefault(template => provider.Equals(template.MessagingProviderType, StringComparison.OrdinalIgnoreCase)) ??
					templatesFactory.Providers.FirstOrDefault(template => provider.Equals(template.MessagingProviderType, StringComparison.OrdinalIgnoreCase)) ??
					templatesFactory.MessageTemplates.FirstOrDefault(template => provider.Equals(template.MessagingProviderType, StringComparison.OrdinalIgnoreCase));
		}
	}

  public class MessagingTemplateVariable : TemplateVariable
	{
    /// <summary>
    /// LoadOption runs after the base constructor has handled the same element.
    /// </summary>
    internal MessagingTemplateVariable(string name, XElement xmlVar) : base(name, xmlVar)
    {
      LoadOption(xmlVar);
    }
	}
}
