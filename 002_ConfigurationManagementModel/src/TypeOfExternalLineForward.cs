/*
 * Lists the destinations a call on an external line can be forwarded to.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfExternalLineForward
	{
		EndCall,
		DN,
		ExtensionVoiceMail,
		ExternalNumber,
		ExtensionFax,
		RoutePoint,
		Group,
	}
}
