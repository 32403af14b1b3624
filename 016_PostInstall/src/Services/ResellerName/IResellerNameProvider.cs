/*
 * Looks up a reseller's name from its numeric id asynchronously, with a retry flag.
 */
using System.Threading.Tasks;

namespace PostInstall.Services.ResellerName;

public interface IResellerNameProvider {
	Task<string> GetResellerName(int resellerId, bool retry);
}
