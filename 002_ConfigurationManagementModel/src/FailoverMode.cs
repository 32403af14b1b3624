/*
 * Failover mode choices: Active, which is zero, or Passive.
 */
namespace ConfigurationManagementModel
{
	public enum FailoverMode
	{
		Active = 0,
		Passive = 1,
		Manual = 2
	}
}
