/*
 * License key and reseller operations scoped to a Group, returning the result enums from the
 * license service contract; ResellerInfo looks up a reseller by int id.
 */
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Services;

namespace XAPI.Wizards
{
	public interface IMCMLicenseService
	{
		Task<ReplaceMCMLicenseKeyResult> ReplaceMCMLicenseKey( Group group, string licenseKey );
		Task<ResellerRequestResult> LinkReseller( Group group, string resellerId );
		Task<ResellerRequestResult> UnlinkReseller( Group group );
		Task<ResellerInfo> ResellerInfo( int reselleriD );
	}
}
