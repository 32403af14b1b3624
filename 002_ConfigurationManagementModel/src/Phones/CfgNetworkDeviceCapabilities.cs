/*
 * Bit flags for what a network device supports, each member a separate bit, so CanBeRebooted |
 * HasWebInterface gives 2 + 16 = 18.
 */
namespace ConfigurationManagementModel.Phones
{
	[System.Flags]
	public enum CfgNetworkDeviceCapabilities
	{
		None = 0,
		New = 1<<(int)0,
		CanBeRebooted = 1<<(int)1,
		CanBeUpgraded = 1<<(int)2,
		CanBeProvisioned = 1<<(int)3,
		HasWebInterface = 1<<(int)4,
		AssignExtension = 1<<(int)5,
	}
}
