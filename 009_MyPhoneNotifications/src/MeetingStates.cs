/*
 * Values of MeetingStateNotification.State: 0 (no state) is how the phone system reads a meeting
 * that is not running.
 */
namespace MyPhone.Notifications
{
    public enum MeetingStates
    {
        ACTIVE = 1
    }
}
