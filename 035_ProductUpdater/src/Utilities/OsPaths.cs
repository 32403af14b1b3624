/*
 * The updater's fixed OS paths (scripts under /usr/sbin, /etc/debian_version, logs under /var/lib):
 * when the setting BACKEND_OSROOT (an environment variable) names a folder of the run's own, each
 * path is taken inside it, so runs and tests need no system install.
 */
namespace ProductUpdater.Utilities;

public static class OsPaths
{
    public const string RootVariable = "BACKEND_OSROOT";

    public static string Of(string path) =>
        Environment.GetEnvironmentVariable(RootVariable) is { Length: > 0 } root ? Path.Join(root, path) : path;
}
