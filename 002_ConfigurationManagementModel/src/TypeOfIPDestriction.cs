/*
 * Chooses which IP address family a restriction applies to, with Any covering both.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfIPDestriction
	{
		Any,
		IPV4,
		IPV6,
		Auto,
	}
}
