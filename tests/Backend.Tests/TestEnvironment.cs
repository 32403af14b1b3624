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
}
