/*
 * Codes start at 102, so the default zero names no member.
 */
namespace ExtensionUtils
{
    public enum QueueNotifyCode
    {
        Callback = 102,
        CallbackFail = 103,
        SLATimeBreached = 104,
        CallLost = 105,
    }
}
