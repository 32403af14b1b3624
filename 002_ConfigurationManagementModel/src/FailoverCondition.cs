/*
 * Failover condition choices: all services (zero) or any service.
 */
namespace ConfigurationManagementModel
{
	public enum FailoverCondition
	{
		AllService = 0,
		AnyService = 1,
		Both = 2
	}
}
