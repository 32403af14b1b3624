/*
 * Sets how, if at all, numbers are matched against phonebook entries.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfPhoneBookResolving
	{
		NotResolve,
		MatchExact,
		MatchLength,
		Disabled = NotResolve,
		Accurate = MatchExact,
		PartialMatch = MatchLength,
	}
}
