/*
 * Declares an asynchronous license lookup that returns FqdnLicenseInfo, and the statuses a license
 * info request can end in.
 */
using System.Threading.Tasks;

namespace PostInstall.Services.FqdnLicenseProviding {
	public interface IFqdnLicenseProvider {
		Task<FqdnLicenseInfo> GetAsync(string license, bool retry);
	}
}

namespace PostInstall {
	public enum LicenseInfoReceivingStatus {
		Success,
		NoFqdnInfo,
		KeyNotFound,
		KeyNotEnabled,
		MacLimitReached,
		OtherError,
		NetworkError,
		VersionMismatch,
	}
}
