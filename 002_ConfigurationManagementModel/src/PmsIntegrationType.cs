/*
 * Integration type choices; the member names are lowercase as written.
 */
namespace ConfigurationManagementModel
{
	public enum PmsIntegrationType
	{
		tcxpms = 0,
		fidelio = 1
	}
}
