/*
 * Returns the group's timezone, or null when the group is null or has no timezone name set.
 */
using ExtensionUtils;
using GenericUtilsNet.Directories;

namespace SOLLAVEX.Configuration.Templates
{
    public static class GroupExtensions
    {
        internal static Timezone GetInternalTimezone(this Group group)
        {
            var tz = group?.GetTimezone();
            return string.IsNullOrEmpty(tz) ? null : Timezones.GetTimezone(tz);
        }
    }
}
