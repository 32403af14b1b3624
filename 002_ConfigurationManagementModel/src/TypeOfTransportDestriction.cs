/*
 * Chooses the transport protocol a restriction allows, with Any accepting all.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfTransportDestriction
	{
		Any,
		UDP,
		TCP,
		TLS,
		AUTO,
	}
}
