/*
 * Sets the name order used when phonebook entries are displayed.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfPhoneBookDisplay
	{
		FirstNameLastName,
		LastNameFirstName,
		FirstLast = FirstNameLastName,
		LastFirst = LastNameFirstName,
	}
}
