/*
 * Provides Group extension helpers that flag groups by number prefix and resolve a group's
 * TIMEZONE property to a system TimeZoneInfo, using TimeZoneInfo.Local as the fallback.
 */
using System;
using System.Runtime.InteropServices;
using SOLLAVEX.Configuration;

namespace CallFlowCore.BuiltIn.SpecialMenuFlow;

public static class GroupExtensions
{
    /// <summary>
    /// True when the group number begins with the "FGRP" prefix, compared ordinally and
    /// case-sensitively.
    /// </summary>
    public static bool IsFavorite(this SOLLAVEX.Configuration.Group g)
    {
        return g.Number.StartsWith("FGRP", StringComparison.Ordinal);
    }


    public static string GetTimezone(this SOLLAVEX.Configuration.Group gr)
    {
        return gr.GetPropertyValue("TIMEZONE");
    }

    public static TimeZoneInfo GetTimeZoneInfo(this SOLLAVEX.Configuration.Group group)
    {
        return group.GetTimeZoneInfo(false) ?? TimeZoneInfo.Local;
    }

    /// <summary>
    /// When the id is empty, strict returns null and non-strict returns Local. Any lookup exception
    /// returns Local even when strict is set.
    /// </summary>
    public static TimeZoneInfo GetTimeZoneInfo(this SOLLAVEX.Configuration.Group group, bool strict)
    {
        string tzId = group?.GetTimezone();

        try
        {
            if (!string.IsNullOrEmpty(tzId))
            {
                var tz = GenericUtilsNet.Directories.Timezones.GetTimezone(tzId);

                if (tz != null)
                {
                    // Maps a directory-known id to the current OS's id. Unknown ids are passed to
                    // FindSystemTimeZoneById as they are.
                    tzId = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? tz.WindowsTimezone : tz.LinuxTimezone;
                }

                return TimeZoneInfo.FindSystemTimeZoneById(tzId);
            }
            else if (strict)
            {
                return null;
            }
        }
        catch (Exception)
        {
            // ignored
        }

        return TimeZoneInfo.Local;
    }
}
