/*
 * Gives the ExtensionUtils tests one shared host, built lazily on the first Resolve after the
 * sample ini is copied into the app data bin folder, with the extension number length then set to
 * 5. NewExtension saves a fresh extension into a given or new group. FindRepoRoot locates the
 * sample ini by walking up from the test binaries.
 */
using _BRIVOLIA.Extension.Hosting;
using Autofac;
using ExtensionUtils;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part058;

/// <summary>
/// The container as a program builds it (UsePhoneSystemHost with the ExtensionUtils module), over
/// the run's app data folder laid out from the sample BRIVOLIAPhoneSystem.ini.
/// </summary>
internal static class ExtensionUtilsHost
{
    public static readonly string SampleIni = Path.Combine(FindRepoRoot(), "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini");
    public static readonly string IniPath = Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini");

    /// <summary>
    /// Lazy builds at most one host per process, even with parallel tests, and every later Resolve
    /// reuses it.
    /// </summary>
    private static readonly Lazy<IHost> host = new(() =>
    {
        InstallSampleIni();
        var built = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "ExtensionUtilsTests", LogFilename = "ExtensionUtilsTests.log" },
                builder => builder.RegisterModule<ExtensionUtilsModule>())
            .Build();
        built.Services.GetRequiredService<IPhoneSystem>().SetParameter(ParameterDefinitions.ExtNoLength, 5);
        return built;
    });

    public static T Resolve<T>() => host.Value.Services.GetRequiredService<T>();

    public static IPhoneSystem Ps => Resolve<IPhoneSystem>();

    public static void InstallSampleIni()
    {
        // File.Copy does not create folders, so the bin folder is created first; overwrite true
        // replaces any ini a test has rewritten.
        Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
        File.Copy(SampleIni, IniPath, true);
    }

    /// <summary>A new saved extension (next free number) in a new group.</summary>
    public static Extension NewExtension(Group group = null)
    {
        var ps = Ps;
        if (group == null)
        {
            // A Guid in N format is 32 hex digits without dashes, so each new group name is
            // unique.
            group = GroupHelper.CreateGroup(ps, "Group " + Guid.NewGuid().ToString("N"));
            group.Save();
        }
        var extension = ExtensionHelper.CreateExtension(ps, group);
        extension.Save();
        return extension;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Stops at the first ancestor holding 058_ExtensionUtils; reaching the filesystem root
        // leaves dir null and throws.
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("repository root");
    }
}
