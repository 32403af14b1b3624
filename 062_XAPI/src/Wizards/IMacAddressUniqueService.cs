/*
 * Checks that a MAC address is unused, optionally ignoring one id and a list of deleted device
 * ids, and returns the user assigned to an address.
 */
using SOLLAVEX.Configuration;

namespace XAPI.Wizards
{
	public interface IMacAddressUniqueService
	{
		bool IsMACUnique(string macAddress, int? exId = default(int?), int[] deletedDevIds = null);
		string GetAssignedUser(string macAddress);
	}
}
