/*
 * Runs the backup program as its own dotnet process over a throwaway app data folder and checks
 * its exit code, output and archive. The constructor lays out the folder before each test, Run
 * starts the program with BACKEND_APPDATA pointing at it, and Dispose deletes it. The cancel test
 * starts its own process because it must signal the program while it is still writing.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace Backend.Tests.Part063;

/// <summary>
/// The backup program run as the README runs it: its own process, over an app data folder laid
/// out like the README's (sample settings, a configuration holding the installation's VERSION),
/// reading database_single.
/// </summary>
public sealed class BackupCmdTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, named with
    /// eight hex digits of a fresh GUID.
    /// </summary>
    private readonly string _appData = Path.Combine(TestEnvironment.AppData, "t063-" + Guid.NewGuid().ToString("N")[..8]);

    public BackupCmdTests()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until an ancestor holds the sample settings file.
        // If none does, the walk reaches the root, GetDirectoryName returns null and Path.Combine
        // throws.
        while (!File.Exists(Path.Combine(root, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini")))
            root = Path.GetDirectoryName(root);
        Directory.CreateDirectory(Path.Combine(_appData, "Bin"));
        File.Copy(Path.Combine(root, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(_appData, "Bin", "BRIVOLIAPhoneSystem.ini"));
        // the default backup location, made by the installation
        Directory.CreateDirectory(Path.Combine(_appData, "Instance1", "Data", "Backups"));
        // Holds a single configuration object with id 1, and NextId is one past that only key.
        File.WriteAllText(Path.Combine(_appData, "Instance1", "Data", "configuration.json"),
            """{"NextId":2,"Objects":{"1":{"Type":"SOLLAVEX.Configuration.Parameter","Data":{"Name":"VERSION","Value":"20.0.4.100","Type":"Text"}}}}""");
    }

    public void Dispose() => Directory.Delete(_appData, true);

    private (int code, byte[] stdout, string stderr) Run(params string[] args)
    {
        // Both streams are redirected and read while the program runs, since a full pipe buffer
        // would stall it.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BackupCmd.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["BACKEND_APPDATA"] = _appData;
        using var process = Process.Start(start)!;
        var stdout = new MemoryStream();
        // Copying the base stream keeps the bytes exact, which the dash test needs because the
        // archive itself arrives on stdout.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(stdout);
        var stderr = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(120_000));
        // Exit can be seen before the copy task has drained the pipe, so waiting for the copy
        // makes the returned bytes complete.
        copy.Wait();
        return (process.ExitCode, stdout.ToArray(), stderr.Result);
    }

    private static string Text(byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);

    [Fact]
    public void Readme_run_writes_one_archive_and_exits_0()
    {
        var file = Path.Combine(_appData, "backup.zip");

        var (code, stdout, _) = Run($"--file={file}", "--noemail");

        Assert.Equal(0, code);
        Assert.Contains("DONE.", Text(stdout));
        Assert.Contains("Progress: 100", Text(stdout));
        // OpenRead also proves the file is a readable zip. Entry names are compared with
        // backslashes turned into slashes, so either separator passes.
        using var zip = ZipFile.OpenRead(file);
        Assert.Contains(zip.Entries, e => e.Name.EndsWith("Db.xml"));
        Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "DbTables/cl_calls.csv");
    }

    [Fact]
    public void Dash_writes_the_archive_to_stdout_and_a_bare_name_to_the_repository()
    {
        var log = Path.Combine(_appData, "backup.log");

        // With the archive on stdout, the progress text goes to the log file, which is where DONE
        // is looked for. With CH the test expects no httpprompts entries.
        var (code, stdout, _) = Run("--file=-", $"--log={log}", "--options=CH", "--noemail");

        Assert.Equal(0, code);
        using (var zip = new ZipArchive(new MemoryStream(stdout)))
        {
            Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "DbTables/cl_calls.csv");
            Assert.DoesNotContain(zip.Entries, e => e.FullName.Replace('\\', '/').StartsWith("httpprompts/"));
        }
        Assert.Contains("DONE.", File.ReadAllText(log));

        // A bare name with no folder and no extension ends up as name.zip in the Backups folder
        // the constructor created.
        Assert.Equal(0, Run("--file=nightly", $"--log={log}", "--noemail").code);
        Assert.True(File.Exists(Path.Combine(_appData, "Instance1", "Data", "Backups", "nightly.zip")));
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int kill(int pid, int signal);

    [Fact]
    public void Ctrl_C_cancels_the_backup_and_deletes_the_partial_file()
    {
        var prompts = Path.Combine(_appData, "Instance1", "Data", "Ivr", "Prompts");
        Directory.CreateDirectory(prompts);
        // A 1 MiB buffer refilled with random bytes 400 times gives a 400 MiB prompt. Random data
        // does not compress, so the backup runs long enough to be interrupted.
        var noise = new byte[1 << 20];
        using (var big = File.Create(Path.Combine(prompts, "big.wav")))
            for (var i = 0; i < 400; i++)
            {
                Random.Shared.NextBytes(noise);
                big.Write(noise);
            }
        var file = Path.Combine(_appData, "cancelled.zip");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "BackupCmd.dll"), $"--file={file}", "--options=PROMPTS", "--noemail" })
            start.ArgumentList.Add(a);
        start.Environment["BACKEND_APPDATA"] = _appData;
        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();

        // Polls every 50 ms, at most 600 times (30 seconds), until the archive exists and has
        // passed 1 MiB, meaning writing is under way.
        for (var i = 0; i < 600 && !(File.Exists(file) && new FileInfo(file).Length > 1 << 20); i++)
            Thread.Sleep(50);
        Assert.True(File.Exists(file));
        kill(process.Id, 2); // SIGINT at once (a kill program started under load may come after the backup's end)

        Assert.True(process.WaitForExit(120_000));
        // A cancelled backup still exits 0; the message and the vanished partial archive are what
        // mark it.
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Cancelling backup...", stdout.Result);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Missing_file_shows_the_help()
    {
        var (code, stdout, _) = Run("--options=ALL");

        Assert.Equal(0, code);
        Assert.Contains("--file=VALUE", Text(stdout));
        Assert.Contains("Backup command line tool", Text(stdout));
    }

    [Fact]
    public void A_target_that_cannot_be_created_is_logged_critical_and_exits_1()
    {
        // An empty regular file named blocker makes blocker/backup.zip impossible, since no
        // directory can be made where a file already stands.
        File.WriteAllText(Path.Combine(_appData, "blocker"), "");

        var (code, stdout, _) = Run($"--file={Path.Combine(_appData, "blocker", "backup.zip")}", "--noemail");

        Assert.Equal(1, code);
        Assert.Contains("crit", Text(stdout));
        Assert.Contains("Backup failed", Text(stdout));
    }
}
