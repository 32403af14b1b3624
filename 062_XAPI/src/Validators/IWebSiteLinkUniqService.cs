/*
 * Uniqueness checks for website link names, optionally skipping one DN or id, where exceptId
 * defaults to 0 rather than null, and a check on c2cid.
 */
using SOLLAVEX.Configuration;
using XAPI.Wizards;

namespace XAPI.Validators
{
	public interface IWebSiteLinkUniqService
	{
		bool Has(string name, string exceptDn = null, int? exceptId = 0);
		bool HasMoreThanOnePersonal(string c2cid);
	}
}
