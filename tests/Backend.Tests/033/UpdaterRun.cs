using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Backend.Tests.Part033;

/// <summary>
/// Runs the updater programs as processes, the way an installation holds them: the built program
/// copied into a global bin folder of the test's own, an app data folder of its own
/// (BACKEND_APPDATA), the systemctl stand-in first on PATH with its state in that app data folder.
/// </summary>
public static class UpdaterRun
{
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "systemctl"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>The build output of a program (same configuration as the tests).</summary>
    public static string Output(string project) =>
        Path.Combine(Root, project, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");

    public static void CopyTree(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
    }

    /// <summary>A fresh app data folder with its log folder and the sample settings file.</summary>
    public static string NewAppData()
    {
        var appData = Path.Combine(TestEnvironment.AppData, "updater-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(appData, "Data", "Logs"));
        Directory.CreateDirectory(Path.Combine(appData, "Bin"));
        File.Copy(Path.Combine(Root, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(appData, "Bin", "BRIVOLIAPhoneSystem.ini"));
        return appData;
    }

    /// <summary>
    /// The .NET install this test run uses, for the programs' launchers (Updater2.exe, Updater1)
    /// wherever the install lies.
    /// </summary>
    public static string DotnetRoot { get; } = Environment.GetEnvironmentVariable("DOTNET_ROOT") ??
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "..", "..", ".."));

    /// <summary>Starts a program file (a .dll through dotnet, else the file itself) with the app data folder's settings.</summary>
    public static Process Start(string file, string appData, params string[] args)
    {
        var info = file.EndsWith(".dll") ? new ProcessStartInfo("dotnet") : new ProcessStartInfo(file);
        if (file.EndsWith(".dll")) info.ArgumentList.Add(file);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.UseShellExecute = false;
        info.Environment["BACKEND_APPDATA"] = appData;
        info.Environment["DOTNET_ROOT"] = DotnetRoot;
        info.Environment["SYSTEMCTL_STATE_DIR"] = Path.Combine(appData, "systemctl");
        info.Environment["PATH"] = Path.Combine(Root, "stubs", "systemctl") + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(info)!;
    }

    /// <summary>
    /// Runs a program to its end; returns its exit code (as the signed byte the OS keeps of it: -1
    /// comes back as 255) and what it printed.
    /// </summary>
    public static (int code, string output) Run(string file, string appData, params string[] args)
    {
        using var process = Start(file, appData, args);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(180_000))
        {
            process.Kill(true);
            throw new TimeoutException(file + " did not end: " + output.Result);
        }
        return ((sbyte)process.ExitCode, output.Result + error.Result);
    }

    /// <summary>The lines of &lt;log path&gt;/updater.result as key and value.</summary>
    public static Dictionary<string, string> Result(string appData) =>
        File.ReadAllLines(Path.Combine(appData, "Data", "Logs", "updater.result"))
            .Where(l => l.Contains(':'))
            .Select(l => l.Split(':', 2))
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);

    /// <summary>A zip of the given files (path inside the zip, content).</summary>
    public static byte[] Zip(IEnumerable<(string path, byte[] content)> files)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (path, content) in files)
            {
                using var s = zip.CreateEntry(path).Open();
                s.Write(content);
            }
        return ms.ToArray();
    }

    public static string Md5(byte[] content) => Convert.ToHexStringLower(MD5.HashData(content));
}
