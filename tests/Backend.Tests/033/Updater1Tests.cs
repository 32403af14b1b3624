/*
 * Runs the built Updater1 as a separate process against a local HTTP server and a private app data
 * folder. Each test then checks the exit code, the STATE and PROCESS lines of updater.result, the
 * unpacked files and the log. The constructor gives every test a fresh server and folder, with the
 * program copied into a GlobalBin folder inside that app data folder, so the path Updater1 hands
 * to Updater2 can be compared exactly. The failure cases differ in what the server serves, which
 * checksum is passed and whether the named mutex is already held.
 */
using System.Text;
using Backend.Tests.Part035;
using Xunit;

namespace Backend.Tests.Part033;

/// <summary>
/// Updater1 as a process: a service pack fetched from the local update server, checked, unpacked to
/// Data/Updates and its Programs/Bin/Updater2.exe started with the global bin folder; the outcome in
/// updater.result and the exit code.
/// </summary>
public class Updater1Tests : IDisposable
{
    private readonly UpdateServer _server = new();
    private readonly string _appData = UpdaterRun.NewAppData();
    private readonly string _globalBin;

    public Updater1Tests()
    {
        _globalBin = Path.Combine(_appData, "GlobalBin");
        // The program runs from this copy, and this folder is what Updater2 is expected to receive
        // as its only argument.
        UpdaterRun.CopyTree(UpdaterRun.Output("033_Updater1"), _globalBin);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>A pack whose Updater2.exe is a script noting the argument it was started with.</summary>
    private static byte[] Pack() => UpdaterRun.Zip([
        ("Programs/Bin/Updater2.exe", Encoding.UTF8.GetBytes("#!/bin/sh\nprintf '%s' \"$1\" > \"$BACKEND_APPDATA/updater2.args\"\n")),
        ("AppData/Bin/new.txt", Encoding.UTF8.GetBytes("new"))]);

    private (int code, string output) Run(params string[] args) =>
        UpdaterRun.Run(Path.Combine(_globalBin, "Updater1.dll"), _appData, args);

    private string Updates => Path.Combine(_appData, "Data", "Updates");

    [Fact]
    public async Task A_pack_is_downloaded_checked_unpacked_and_Updater2_started_with_the_global_bin()
    {
        var pack = Pack();
        _server.Files["servicepack.zip"] = pack;
        Directory.CreateDirectory(Updates);
        File.WriteAllText(Path.Combine(Updates, "old.txt"), "left from an earlier run");

        // The checksum is passed in upper case while Md5 yields lower case, so the comparison is
        // expected to ignore case.
        var (code, output) = Run(_server.Url + "servicepack.zip", UpdaterRun.Md5(pack).ToUpperInvariant());

        // Run returns the exit code cast to a signed byte, so 0 here and -1 in the other tests
        // compare directly; the printed output is shown if the assert fails.
        Assert.True(code == 0, output);
        Assert.Equal("InProgress", UpdaterRun.Result(_appData)["STATE"]);
        Assert.Equal("updater1.exe", UpdaterRun.Result(_appData)["PROCESS"]);
        // The Updates folder is expected to be emptied before the pack is unpacked into it.
        Assert.False(File.Exists(Path.Combine(Updates, "old.txt")));
        Assert.Equal(pack, File.ReadAllBytes(Path.Combine(Updates, "servicepack.zip")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Updates, "AppData", "Bin", "new.txt")));
        var args = Path.Combine(_appData, "updater2.args");
        // Updater1 does not wait for Updater2, so the script's file is polled up to 100 times
        // every 100 ms, about ten seconds.
        for (var i = 0; i < 100 && !File.Exists(args); i++) await Task.Delay(100);
        Assert.Equal(_globalBin, File.ReadAllText(args));
        Assert.Contains("Starting updater2.exe", File.ReadAllText(Path.Combine(_appData, "Data", "Logs", "Updater1.log")));
    }

    [Fact]
    public void A_wrong_checksum_is_tried_ten_times_then_fails_as_a_download_error()
    {
        _server.Files["servicepack.zip"] = Pack();

        var (code, _) = Run(_server.Url + "servicepack.zip", "00000000000000000000000000000000");

        Assert.Equal(-1, code);
        Assert.Equal("Download", UpdaterRun.Result(_appData)["STATE"]);
        // Each attempt downloads the pack again, so ten requests show ten tries before the run
        // gives up.
        Assert.Equal(10, _server.Requested.Count);
    }

    [Fact]
    public void A_file_that_is_no_zip_fails_as_an_unzip_error()
    {
        var notZip = Encoding.UTF8.GetBytes("this is not an archive");
        _server.Files["servicepack.zip"] = notZip;

        var (code, _) = Run(_server.Url + "servicepack.zip", UpdaterRun.Md5(notZip));

        Assert.Equal(-1, code);
        Assert.Equal("Unzip", UpdaterRun.Result(_appData)["STATE"]);
        // The checksum matches, so there is a single download and no retry; the failure comes from
        // unpacking.
        Assert.Single(_server.Requested);
    }

    [Fact]
    public void A_pack_without_Updater2_fails_as_Updater2Invalid()
    {
        _server.Files["servicepack.zip"] = UpdaterRun.Zip([("AppData/Bin/new.txt", Encoding.UTF8.GetBytes("new"))]);

        // No checksum is passed, yet the run still gets past download and unpack and fails only at
        // the Updater2 check.
        var (code, _) = Run(_server.Url + "servicepack.zip");

        Assert.Equal(-1, code);
        Assert.Equal("Updater2Invalid", UpdaterRun.Result(_appData)["STATE"]);
    }

    [Fact]
    public void A_second_Updater1_while_one_runs_exits_minus_1()
    {
        // the running one holds the cross-process guard named brivoliaUpdater1
        using var running = new Mutex(false, "brivoliaUpdater1");
        // WaitOne(0) takes the mutex at once or returns false, so the test confirms it holds the
        // mutex before Updater1 starts.
        Assert.True(running.WaitOne(0));
        try
        {
            var (code, output) = Run(_server.Url + "servicepack.zip");

            Assert.Equal(-1, code);
            Assert.Contains("updater1 is already started", output);
            Assert.Equal("Updater1AlreadyStarted", UpdaterRun.Result(_appData)["STATE"]);
            // The guard is checked before any download is attempted.
            Assert.Empty(_server.Requested);
        }
        finally
        {
            // The release sits in finally, so the mutex is let go even when an assert fails.
            running.ReleaseMutex();
        }
    }

    [Fact]
    public void Without_a_link_it_exits_minus_2()
    {
        var (code, _) = Run();

        // With no arguments at all the exit code is -2, unlike the -1 of the other failures.
        Assert.Equal(-2, code);
        var result = UpdaterRun.Result(_appData);
        Assert.Equal("Unknown", result["STATE"]);
        Assert.Contains("Update link not provided", result["EXCEPTION"]);
    }
}
