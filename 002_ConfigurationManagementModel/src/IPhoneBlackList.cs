/*
 * Contract for reading and setting the whole blacklist as an array.
 */
namespace ConfigurationManagementModel
{
	public interface IPhoneBlackList
	{
		PhoneBlackListEntry[] GetPhoneBlackListEntries();

		void SetPhoneBlackListEntries(PhoneBlackListEntry[] entries);
	}
}
