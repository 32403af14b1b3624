/*
 * Builds voicemail boxes in a temporary folder, one subfolder per box and a WAV plus an XML
 * description per message, then drives VoiceMailsMgr over it. Each test scans first. It then
 * checks the messages returned, the per-box new and total counts from GetAllFolders, or the state
 * kept on one message: removal, notification attempts, transcription or forwarding.
 */
using SOLLAVEX.Configuration;
using VBMutils;
using Xunit;

namespace Backend.Tests.Part065;

/// <summary>
/// The voicemail box scan as 025's BoxesMonitor drives it: a root folder with one folder a box, a WAV and an
/// XML description a message.
/// </summary>
public sealed class VoiceMailsMgrTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vm065-" + Guid.NewGuid().ToString("N"));

    public VoiceMailsMgrTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The WAV holds one byte; the description is wrapped in a VM root element.
    /// </summary>
    private void Message(string box, string name, string body, bool wav = true)
    {
        var dir = Path.Combine(_root, box);
        Directory.CreateDirectory(dir);
        if (wav) File.WriteAllBytes(Path.Combine(dir, name + ".wav"), [0]);
        File.WriteAllText(Path.Combine(dir, name + ".xml"), "<VM>" + body + "</VM>");
    }

    /// <summary>
    /// CREATED is read as UTC with the two digits after the point as hundredths: .12 becomes 120
    /// milliseconds in the scan test's assertion.
    /// </summary>
    private const string File100 = "<FILE CALLER=\"100\" CALLER_NAME=\"Ann\" DURATION=\"12\"/><CREATED>20250102030405.12</CREATED>";

    [Fact]
    public void Scan_ReadsEachMessageAndCountsNewAndTotalPerBox()
    {
        // Going by the assertions, a with no FLAGS counts as new and in the total, and b with
        // FLAGS 1 counts in the total only. c with FLAGS 5 is returned but counted in neither, so
        // three messages give counts of 1 and 2. Once a gets FLAGS 1, the counts become 0 and 2.
        Message("101", "a", File100);
        Message("101", "b", File100 + "<FLAGS>1</FLAGS>");
        Message("101", "c", File100 + "<FLAGS>5</FLAGS>");
        // An empty box folder still gets an entry, with both counts zero.
        Directory.CreateDirectory(Path.Combine(_root, "102"));
        var mgr = new VoiceMailsMgr(_root);
        var problems = new HashSet<string>();

        var list = mgr.Scan(true, null, problems);

        Assert.Empty(problems);
        Assert.Equal(3, list.Count);
        var a = list.Single(v => v.Filename == "a");
        Assert.Equal(("100", "Ann", 12u, "101/a"), (a.CallerId, a.CallerName, a.Duration, a.UniqueName));
        Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5, 120, DateTimeKind.Utc), a.DateCreated);
        var box = mgr.GetAllFolders()["101"];
        Assert.Equal((1, 2), (box.IsNew, box.Total));
        Assert.Equal((0, 0), (mgr.GetAllFolders()["102"].IsNew, mgr.GetAllFolders()["102"].Total));

        // a second scan returns only what changed; a message heard since then changes the counts
        Assert.Empty(mgr.Scan(false, null, problems));
        File.WriteAllText(Path.Combine(_root, "101", "a.xml"), "<VM>" + File100 + "<FLAGS>1</FLAGS></VM>");
        // Moving the write time a minute ahead makes the file's write time certainly later than at
        // the previous scan, even when both writes fall within one clock tick.
        File.SetLastWriteTimeUtc(Path.Combine(_root, "101", "a.xml"), DateTime.UtcNow.AddMinutes(1));
        // Only the rewritten message comes back from this scan, which names box 101.
        Assert.Equal("a", Assert.Single(mgr.Scan(false, ["101"], problems)).Filename);
        // box was fetched before the rewrite, so the same box object is updated in place rather
        // than replaced.
        Assert.Equal((0, 2), (box.IsNew, box.Total));
    }

    [Fact]
    public void Scan_BadDescription_MarksBoxProblematicAndKeepsItsCounts()
    {
        Message("101", "a", File100);
        var mgr = new VoiceMailsMgr(_root);
        var problems = new HashSet<string>();
        mgr.Scan(true, null, problems);
        // b fails on a negative DURATION and c is not well-formed XML. Both put box 101 into
        // problems once, since it is a set, and neither changes the counts of 1 and 1.
        Message("101", "b", "<FILE DURATION=\"-1\"/>");
        Message("101", "c", "<broken");

        var list = mgr.Scan(true, null, problems);

        Assert.Equal(["101"], problems);
        Assert.Equal("a", Assert.Single(list).Filename);
        Assert.Equal((1, 1), (mgr.GetAllFolders()["101"].IsNew, mgr.GetAllFolders()["101"].Total));
    }

    [Fact]
    public void Removed_DeletesBothFilesAndTheStatisticsRecord_AndDropsTheMessage()
    {
        Message("101", "a", File100);
        // The statistics record is keyed like UniqueName, box/name, and Removed(true) is expected
        // to delete it along with both files.
        var stat = PhoneSystem.Root.CreateStatistics("S_VOICEMAIL", "101/a");
        stat["heard"] = "0";
        stat.Save();
        var mgr = new VoiceMailsMgr(_root);
        var vm = Assert.Single(mgr.Scan(true, null, []));

        Assert.True(vm.Removed(true));

        Assert.False(File.Exists(Path.Combine(_root, "101", "a.wav")));
        Assert.False(File.Exists(Path.Combine(_root, "101", "a.xml")));
        Assert.DoesNotContain(PhoneSystem.Root.GetAllStatisticsRecords("S_VOICEMAIL"), s => s.Key == "101/a");
        Assert.Empty(mgr.GetAllFolders()["101"]);
    }

    [Fact]
    public void Removed_WithoutKillingFiles_OnlyMarksTheMessage()
    {
        Message("101", "a", File100);
        var mgr = new VoiceMailsMgr(_root);
        var vm = Assert.Single(mgr.Scan(true, null, []));

        Assert.False(vm.Removed(false));

        Assert.True(vm.IsRemoved && vm.IsDirty);
        Assert.True(File.Exists(Path.Combine(_root, "101", "a.wav")));
    }

    [Fact]
    public void NotificationStates_FailuresCountUntilDelivered()
    {
        Message("101", "a", File100 + "<NOTIFICATION ATTEMPTS=\"2\"><LASTATTEMPT>20250102030405.123</LASTATTEMPT><ERROR>refused</ERROR></NOTIFICATION>");
        var vm = Assert.Single(new VoiceMailsMgr(_root).Scan(true, null, []));
        Assert.Equal((2, "refused"), ((int)vm.NotificationAttemptsCount, vm.LastFailedNotificationError));

        // A failure raises the attempt count from 2 to 3 and replaces the stored error. Delivery
        // then resets the count to 0 and the error to empty.
        vm.NotificationFailed("timeout", true);
        Assert.Equal((3, "timeout", true, false), ((int)vm.NotificationAttemptsCount, vm.LastFailedNotificationError, vm.IsNotifyFailed, vm.IsNotificationSent));

        vm.NotificationDelivered();
        Assert.Equal((0, "", false, true), ((int)vm.NotificationAttemptsCount, vm.LastFailedNotificationError, vm.IsNotifyFailed, vm.IsNotificationSent));
    }

    [Fact]
    public void Transcription_ThatFails_StillReleasesTheWaiter()
    {
        Message("101", "a", File100);
        var vm = Assert.Single(new VoiceMailsMgr(_root).Scan(true, null, []));
        using var done = new ManualResetEvent(false);

        vm.MonitorTranscription(() => throw new InvalidOperationException("engine down"), done);

        Assert.True(done.WaitOne(10_000));
        Assert.Equal("", vm.Transcription);
    }

    [Fact]
    public void ForwardedChain_IsReadOutermostFirst()
    {
        Message("101", "a", File100 +
            "<FORWARDED TO=\"103\" BY=\"102\" AT=\"20250103000000.00\"><FORWARDED TO=\"102\" BY=\"101\" AT=\"20250102000000.00\"/></FORWARDED>");
        var vm = Assert.Single(new VoiceMailsMgr(_root).Scan(true, null, []));

        // Index 0 is the outer FORWARDED element, the one with the later AT, and index 1 the
        // nested one. The innermost has no older hop, so olderFwd is null.
        Assert.Equal(("103", "102"), (vm.GetForwardedInfo(0).fwdTo, vm.GetForwardedInfo(0).fwdBy));
        Assert.Equal(("102", new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc)), (vm.GetForwardedInfo(1).fwdTo, vm.GetForwardedInfo(1).fwdDate));
        Assert.Null(vm.GetForwardedInfo(1).olderFwd);
    }
}
