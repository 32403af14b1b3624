/*
 * A constant key string that denotes no CRM is selected.
 */
namespace ConfigurationManagementModel
{
	public static class CrmConsts
	{
		public const string NoneCrmSelected = "CRM.NoneCrmSelected";
	}
}
