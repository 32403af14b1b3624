/*
 * Shared reply message texts. The CompositeFormat fields are parsed once and take exactly one
 * argument, such as a parameter or participant name, through string.Format. The constants are
 * fixed texts used as they stand.
 */
using System.Text;

namespace McuRouter
{
	public class ApiMessages
	{
		public static readonly CompositeFormat InvalidParameter = CompositeFormat.Parse("Invalid Parameter: {0}");
		public static readonly CompositeFormat RequiredParameter = CompositeFormat.Parse("Required Parameter: {0}");
		public static readonly CompositeFormat ParticipantAlreadyAdded = CompositeFormat.Parse("Participant {0} already added to the Meeting");
		public static readonly CompositeFormat ParticipantNotFound = CompositeFormat.Parse("Participant {0} not found");

		public const string RequestFailed = "Request Failed";
		public const string NoMeetings = "No Meetings";
		public const string MeetingNotFound = "Meeting Not Found";
		public const string InvalidApiRequest = "Invalid API Request";
		public const string InvalidJson = "Invalid JSON";
		public const string ExtensionNotFound = "Extension Not Found";
		public const string WebMeetingDisabledForExtension = "WebMeeting is disabled for this extension";
		public const string MaxParticipantsExceeded = "Maximum number of participants reached";
	}
}
