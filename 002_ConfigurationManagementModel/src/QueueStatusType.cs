/*
 * Queue status: LoggedOut is zero and LoggedIn is one.
 */
namespace ConfigurationManagementModel
{
	public enum QueueStatusType
	{
		LoggedOut = 0,
		LoggedIn = 1
	}
}
