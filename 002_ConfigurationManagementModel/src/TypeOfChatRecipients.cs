/*
 * Chat recipient choices; the member "off" is zero and written lowercase.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfChatRecipients
	{
		off = 0,
		MyGroupManagers = 1,
		MyGroupAllMembers = 2,
		AllGroupsManagers = 3,
		None = off
	}
}
