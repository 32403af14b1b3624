/*
 * Finds the systemctl stub under a stubs folder above the test binaries, puts it first on PATH,
 * and points it at a new state folder through SYSTEMCTL_STATE_DIR. An empty <name>.service file in
 * that folder marks a unit as installed. Journal reads back the commands the stub logged.
 */
namespace Backend.Tests.Part010;

/// <summary>Puts the systemctl stand-in first on PATH with a fresh state folder of the test's own.</summary>
internal static class Systemctl
{
    public static string FreshState(params string[] installed)
    {
        var stub = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder until one of its ancestors holds
        // stubs/systemctl/systemctl.
        while (!File.Exists(Path.Combine(stub, "stubs", "systemctl", "systemctl")))
            stub = Path.GetDirectoryName(stub);
        stub = Path.Combine(stub, "stubs", "systemctl");
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended only once per process, so repeated calls do not keep growing PATH.
        if (!path.StartsWith(stub + ":"))
            Environment.SetEnvironmentVariable("PATH", stub + ":" + path);

        var dir = Path.Combine(TestEnvironment.AppData, "systemctl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Each call gives the stub a new folder, so no test sees units or journal lines left by
        // another.
        Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", dir);
        foreach (var name in installed)
            File.WriteAllText(Path.Combine(dir, name + ".service"), "");
        return dir;
    }

    public static string[] Journal(string dir) =>
        File.Exists(Path.Combine(dir, "journal")) ? File.ReadAllLines(Path.Combine(dir, "journal")) : [];
}
