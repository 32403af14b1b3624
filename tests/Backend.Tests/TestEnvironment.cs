using System.Runtime.CompilerServices;
using Xunit;

// The configuration stand-in is one store for the whole process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

/// <summary>Points the app data root at a fresh folder of this test run before any test starts.</summary>
internal static class TestEnvironment
{
    public static string AppData { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        AppData = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("BACKEND_APPDATA", AppData);
    }

    /// <summary>
    /// Quartz keeps one log provider for the process, the logger factory of the last host that made
    /// a scheduler; the tests' hosts come and go, so a host clears it before and after it makes its
    /// scheduler, and no host's factory (disposed with it) stays behind for the others.
    /// </summary>
    public static void ResetQuartzLogging() =>
        Quartz.Logging.LogContext.SetCurrentLogProvider(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
}
