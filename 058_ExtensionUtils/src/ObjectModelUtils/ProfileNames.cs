/*
 * Holds profile display names and parameter names as constants, where the string rather than the
 * constant name is the value used. DNDProfile's text is "Out of office" and CustomHours has no
 * space, so match the strings.
 */
namespace ObjectModelUtils
{
    public static class ProfileNames
    {
        public const string AvailableProfile    = "Available";
        public const string AwayProfile         = "Away";
        public const string DNDProfile          = "Out of office";
        public const string Custom1Profile      = "Custom 1";
        public const string Custom2Profile      = "Custom 2";
        public const string ExceptionProfile    = "Exceptions";
        public const string CustomHours = "CustomHours";

        public const string AvailableParameter = "PROFILE_AVAILABLE";
        public const string AwayParameter      = "PROFILE_AWAY";
        public const string DNDParameter       = "PROFILE_DND";
    }
}
