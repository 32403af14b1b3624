/*
 * Contract for finding extensions that share an email. Has takes an optional number, which
 * defaults to null.
 */
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
	public interface IExtensionEmailUniqueService
	{
		bool Has(string email, string number = null);

		IEnumerable<Extension> GetEmailDuplicated(string email);

		string[] GetNumbersByEmail(string email);
	}
}
