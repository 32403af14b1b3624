/*
 * User-facing error texts for meeting join and service failures. Many end with a hexadecimal code
 * in parentheses so messages with identical wording stay distinguishable; the three
 * MeetingNotFound variants, for example, differ only by 0x0010, 0x0011 and 0x0019.
 */
using Newtonsoft.Json.Linq;
namespace McuRouter
{
    public static class WebMeetingError
    {
        public const string MeetingNotFound = "Meeting Not Found (0x0010)";
        /// <summary>
        /// Same wording as MeetingNotFound; only the code tells the two apart when a user reports
        /// the message.
        /// </summary>
        public const string MeetingNotFoundRouter = "Meeting Not Found (0x0011)";
        public const string ServiceNotAvailable = "Video Conferencing service temporarily not available (0x0012)";
        /// <summary>
        /// Carries no code, unlike the messages around it.
        /// </summary>
        public const string WebMeetingDisabledForExtension = "Video Conferencing is disabled for this extension";
        public const string CannotJoinMeeting = "Cannot join meeting. Please try again later (0x0014)";
        /// <summary>
        /// Same opening as ServiceNotAvailable but with a different code and an added retry hint.
        /// </summary>
        public const string ServiceNotAvailableRouter = "Video Conferencing service temporarily not available. Please try again later (0x0018)";
        /// <summary>
        /// The moderated variant names the organizer, while OrganizerNotConnected speaks only of
        /// the meeting not having started.
        /// </summary>
        public const string OrganizerNotConnectedModerated = "Organizer has not connected yet. Please try again later";
        public const string OrganizerNotConnected = "Meeting has not started yet. Please try again later";
        public const string MeetingNotFoundLogin = "Meeting Not Found (0x0019)";
        public const string McuConnectionTimeout = "MCU Connection Failed (0x0020)";
        public const string MaxParticipantsExceeded = "Maximum number of WebMeeting participants reached";
        public const string MaintenanceExpired = "Maintenance Expired. Meetings are disabled. Contact administrator.";
        public const string ConfigurationError = "Video Conferencing is not correctly configured. Check your PBX license activation.";
        public const string OnBoardMcuNotAvailable = "No OnBoard MCU Available. Please try again later";
        public const string NoMcuAvailable = "No MCU Available in your Zone. Please try again later";
        public const string WmrConnectionFailed = "WMR Connection Failed. Check your network";
        public const string OnBoardMcuNotEnabled = "OnBoard MCU not enabled. Check your PBX configuration and license";
        public const string OnBoardMcuLimitReached = "OnBoard MCU limit reached";
    }
}
