/*
 * Plain enum of chat participant kinds in the reports namespace, with no data contract attributes;
 * All is zero and so is the default value.
 */
namespace XAPI.Models.Reports
{
	public enum ChatParticipantType
	{
		All,
		Facebook,
		SmsMms,
		LiveChat,
		WhatsApp
	}
}
