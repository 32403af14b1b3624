/*
 * Chat ownership: taken manually (zero) or auto-assigned.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfChatOwnershipType
	{
		TakeManually = 0,
		AutoAssign = 1
	}
}
