/*
 * Exposes, read-only, what is needed to provision one device: its kind, its template and its
 * identifying strings.
 */
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;


namespace ConfigurationManagementModel.Phones
{
	public interface IProvisionDevice
	{
		ConfigurationManagementModel.Phones.CfgNetworkDeviceType DeviceType
		{
			get;
		}

		string Contact
		{
			get;
		}

		string Proxy
		{
			get;
		}

		/// <summary>
		/// The same PhoneTemplate type that ICfgTemplateInfoProvider returns.
		/// </summary>
		SOLLAVEX.Configuration.Templates.PhoneTemplate TemplateInfo
		{
			get;
		}

		string MacAddress
		{
			get;
		}

		string Vendor
		{
			get;
		}
	}
}
