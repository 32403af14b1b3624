/*
 * Selects whether a queue name is added to phonebook names, and on which side.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfPhoneBookAddQueueName
	{
		NotAdd,
		Append,
		Prepend,
		Disabled = NotAdd,
	}
}
