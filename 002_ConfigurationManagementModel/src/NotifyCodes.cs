/*
 * Numeric codes for system notifications. Each member has an explicit value, and the values do not
 * follow declaration order.
 */
namespace ConfigurationManagementModel
{
	public enum NotifyCodes
	{
		EmergencyNumberDialied = 4099,
		TrunkStatusChanged = 4100,
		TrunkFailover = 12289,
		TrunkError = 12294,
		ExtensionRegChanged = 4101,
		LicenseLimit = 8193,
		IPBlocked = 12290,
		RequestAntiHacked = 12292,
		NetworkError = 12293,
		STUNError = 12295,
		StorageLimit = 2013,
		CallDenied = 12296,
		EmergencyNumberDialing = EmergencyNumberDialied,
		RequestAntiHackingExceeded = RequestAntiHacked
	}
}
