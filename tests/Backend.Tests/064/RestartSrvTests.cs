/*
 * Calls RestartSrv's non-public static Main in this process through reflection and returns its
 * exit code and console output. Before each call, Run puts the systemctl script under
 * stubs/systemctl first on PATH. It also gives that script a fresh state folder holding only
 * a.service and b.service, so nosuch has no unit file.
 */
using System.Reflection;
using Xunit;

namespace Backend.Tests.Part064;

/// <summary>The RestartSrv command line, run through its Main with the systemctl stand-in first on PATH.</summary>
public class RestartSrvTests
{
    private static (int code, string output) Run(params string[] args)
    {
        var stub = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stub, "stubs", "systemctl", "systemctl")))
            stub = Path.GetDirectoryName(stub);
        stub = Path.Combine(stub, "stubs", "systemctl");
        // PATH is process-wide, so the prefix check keeps repeated calls from adding the folder
        // again.
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stub + ":"))
            Environment.SetEnvironmentVariable("PATH", stub + ":" + Environment.GetEnvironmentVariable("PATH"));
        var dir = Path.Combine(TestEnvironment.AppData, "systemctl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", dir);
        File.WriteAllText(Path.Combine(dir, "a.service"), "");
        File.WriteAllText(Path.Combine(dir, "b.service"), "");

        var main = Assembly.Load("RestartSrv").GetType("RestartSrv.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // [args] passes the array as Main's single argument instead of spreading it. Console.Out
        // is process-wide and is put back in finally even when Main throws.
        try { return ((int)main.Invoke(null, [args]), output.ToString()); }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void Restarts_the_named_services_and_exits_0()
    {
        var (code, output) = Run("a", "b");

        Assert.Equal(0, code);
        Assert.Contains("Service a started", output);
        Assert.Contains("Service b started", output);
    }

    [Fact]
    public void A_service_that_does_not_restart_is_printed_and_exits_1()
    {
        var (code, output) = Run("a", "nosuch");

        Assert.Equal(1, code);
        Assert.Contains("Cannot start service nosuch", output);
    }
}
