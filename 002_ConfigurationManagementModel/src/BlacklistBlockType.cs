/*
 * Block type for blacklist entries: Denied is 0 and Allowed is 1.
 */
namespace ConfigurationManagementModel
{
	public enum BlacklistBlockType
	{
		Denied = 0,
		Allowed = 1
	}
}
