/*
 * Looks up phone templates by user-agent model and vendor or by registrar record and extension,
 * and finds FXS templates by user agent.
 */
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;


namespace ConfigurationManagementModel.Phones
{
	public interface ICfgTemplateInfoProvider
	{
		SOLLAVEX.Configuration.Templates.PhoneTemplate GetTemplateInfoByUserAgent(string model, string vendor);
		/// <summary>
		/// Alongside the template, a second extension comes back through hdExtension.
		/// </summary>
		SOLLAVEX.Configuration.Templates.PhoneTemplate GetTemplateInfoByRegistrar(RegistrarRecordEx registrar, SOLLAVEX.Configuration.Extension ext, out SOLLAVEX.Configuration.Extension hdExtension);
		/// <summary>
		/// Along with the template, the matched model comes back through the out parameter.
		/// </summary>
		SOLLAVEX.Configuration.Templates.FxsTemplate SearchFxsByUserAgent(string userAgent, out string model);
	}
}
