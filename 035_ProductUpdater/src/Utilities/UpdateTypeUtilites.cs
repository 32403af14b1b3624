/*
 * Classifies updates by release channel and uses that channel both to pick the next version to
 * offer and to decide what may install unattended.
 */
using ProductUpdater.Items;
using System.Collections.Generic;
using System.Linq;

namespace ProductUpdater.Utilities;

public static class UpdateTypeUtilites
{
    public static UpdateType GetUpdateType(string type)
    {
        if (type == "beta")
        {
            return UpdateType.Beta;
        }

        if (type == "alpha")
        {
            return UpdateType.Alpha;
        }

        if (type == "majorrelease")
        {
            return UpdateType.MajorRelease;
        }

        if (type == "hotfix")
        {
            return UpdateType.Hotfix;
        }

        // Matching is exact and case-sensitive, so anything else, including null or "Beta", counts
        // as a release.
        return UpdateType.Release;
    }

    public static T GetNextVersion<T>(this IList<T> newVersions) where T : IUpdateType
    {
        var releases = newVersions.FirstOrDefault(r => r.UpdateType == ProductUpdater.Utilities.UpdateType.Release);
        var hotfix = newVersions.FirstOrDefault(r => r.UpdateType == ProductUpdater.Utilities.UpdateType.Hotfix);
        var preview = newVersions.FirstOrDefault(r => r.UpdateType == ProductUpdater.Utilities.UpdateType.Beta || r.UpdateType == ProductUpdater.Utilities.UpdateType.Alpha);
        var majorReleases = newVersions.FirstOrDefault(r => r.UpdateType == ProductUpdater.Utilities.UpdateType.MajorRelease);

        // Priority runs major release, then release, then hotfix, then alpha or beta, each taken
        // as the first of its kind in list order. For example, [hotfix, release] gives the
        // release. An empty list gives default, which is null for reference types.
        T result = default;

        if (majorReleases != null)
        {
            result = majorReleases;
        }
        else if (releases != null)
        {
            result = releases;
        }
        else if (hotfix != null)
        {
            result = hotfix;
        }
        else if (preview != null)
        {
            result = preview;
        }

        return result;
    }

    public static bool IsAllowedForAutoUpdate(this IUpdate update, bool def = false)
    {
        // Release, hotfix and major release may auto-install, while alpha and beta never do.
        // Updates without a channel return def, which the scheduled job passes as true.
        if (update is IUpdateType iUpdateType)
        {
            return iUpdateType.UpdateType == ProductUpdater.Utilities.UpdateType.Release ||
                   iUpdateType.UpdateType == ProductUpdater.Utilities.UpdateType.Hotfix ||
                   iUpdateType.UpdateType == ProductUpdater.Utilities.UpdateType.MajorRelease;
        }

        return def;
    }
}
