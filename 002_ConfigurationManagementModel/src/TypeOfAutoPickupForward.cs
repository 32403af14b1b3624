/*
 * Target choices for automatic pickup forwarding; TransferBack is zero.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfAutoPickupForward
	{
		TransferBack = 0,
		DN = 1,
		ExtensionVoiceMail = 2,
		ExternalNumber = 3,
		RoutePoint = 4,
		Queue = 5,
		ShowPark = TransferBack,
		Extension = DN,
		Voicemail = ExtensionVoiceMail,
	}
}
