/*
 * Maps a target OS string from update data to TargetOS and checks it against the host; any
 * unrecognised value, including null, applies to every OS.
 */
using ProductUpdater.Items;
using System.Runtime.InteropServices;

namespace ProductUpdater.Utilities;

internal static class TargetOSUtils
{
    public static TargetOS Parse(string targetOS)
    {
        switch (targetOS)
        {
            //линукс апдейт только для линукса
            case "linux":
                return TargetOS.Linux;
            //windows_update - только для Windows
            case "windows":
                return TargetOS.Windows;
            //mac_update - только для Mac
            case "mac":
                return TargetOS.Mac;
            //если нет target_os, то применяем для всех OS
            default:
                return TargetOS.Both;
        }
    }

    public static bool IsMatches(ISystemAccessor systemAccessor, TargetOS targetOS)
    {
        if (targetOS == TargetOS.Both)
        {
            return true;
        }

        if (targetOS == TargetOS.Windows)
        {
            return systemAccessor.IsOSPlatform(OSPlatform.Windows);
        }

        // Both and Windows are handled above. Linux matches only on Linux, and Mac, which no
        // branch checks, always returns false.
        return targetOS == TargetOS.Linux && systemAccessor.IsOSPlatform(OSPlatform.Linux);
    }
}
