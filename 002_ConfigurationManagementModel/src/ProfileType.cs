/*
 * Profile kinds; IExtensionGreetings keys its greeting file names by these.
 */
namespace ConfigurationManagementModel
{
	public enum ProfileType
	{
		Default = 0,
		Available = 1,
		Away = 2,
		OutOfOffice = 3,
		Available2 = 4,
		OutOfOffice2 = 5
	}
}
