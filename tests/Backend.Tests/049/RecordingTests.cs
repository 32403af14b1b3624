/*
 * Recordings are written as database rows and voicemails as S_VOICEMAIL records, and the tests
 * then use the client library to list, mark, delete or play them. RecordingTests checks that only
 * a participant with the right properties can delete a recording. VoiceMailTests follows a
 * voicemail from its appearance in the pushed mailbox to its deletion. PlayTests finds or makes
 * the PlayFile route point, registers a contact for it, and reads what was played from the
 * service-call core commands logged for the extension. Directories, parameters and records set up
 * for a test are removed in its finally block.
 */
using MyPhone.Notifications;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// Recordings (003's rows) listed for and deleted by a user who took part in them, through the
/// client library.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class RecordingTests
{
    /// <summary>A recording on a day of its own in the past, from the extension to an outside number.</summary>
    internal static async Task<int> Recording(DateTimeOffset day, string dn)
    {
        // The URL is "<dn>/rec-<guid>.wav", relative to the recordings root. The call starts 5
        // minutes after the day begins and ends at 6 minutes, so it falls inside a one-day window.
        var id = await Fixtures.Scalar<int>("insert into recordings (cl_participants_id, recording_url, start_time, end_time, call_type) values (0, $1, $2, $3, 0) returning id_recording",
            $"{dn}/rec-{Guid.NewGuid():N}.wav", day.AddMinutes(5), day.AddMinutes(6));
        // The extension is the caller: dn_type 0, is_from true, with its number as both dn and
        // caller number.
        await Fixtures.Sql("insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, is_from) values ($1, 0, $2, $2, 'User', true)", id, dn);
        // The other party is dn '10000' with dn_type 1 and is not the caller.
        await Fixtures.Sql("insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, is_from) values ($1, 1, '10000', '0301234567', 'Outside', false)", id);
        return id;
    }

    /// <summary>
    /// Only whole seconds since the Unix epoch are kept.
    /// </summary>
    static Timestamp At(DateTimeOffset t) => new() { seconds = t.ToUnixTimeSeconds() };

    [Fact]
    public async Task RecordingIsListedAndDeletedByItsParticipant()
    {
        // Both properties are set to "1", so this user may see and delete recordings.
        await using var a = await Client.LogIn(e => { e.SetProperty("DELETERECORDING", "1"); e.SetProperty("SEERECORDING", "1"); });
        await using var other = await Client.LogIn();
        // The offset is 0 to 3649 days from 1980-01-01, so a test's one-day window seldom holds
        // another run's row; 400, for example, gives 1981-02-04, since 1980 has 366 days.
        var day = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 3650));
        var root = Directory.CreateTempSubdirectory("rec049").FullName;
        // The temporary directory becomes CALLRECORDSROOT for as long as the handle stays
        // undisposed, which is to the end of the method.
        using var _ = Fixtures.Parameters(("CALLRECORDSROOT", root));
        var id = await Recording(day, a.Number);
        try
        {
            // The window runs from the day to one day later, and the filter is empty.
            var listed = await a.Request<ResponseRecordings>(new RequestGetRecordings { After = At(day), Before = At(day.AddDays(1)), Filter = new ParticipantFilter() });
            var rec = Assert.Single(listed.Records);
            Assert.Equal(id, rec.Id);
            Assert.True(rec.CanDelete);
            // The caller comes first, then the outside dn '10000'.
            Assert.Equal([a.Number, "10000"], rec.Participants.Select(p => p.DN));

            // one who took no part may not delete it
            Assert.Equal(ErrorCodes.NoPermission, (await other.Request<ResponseAcknowledge>(new RequestDeleteRecording { Id = id, Delete = true })).ErrorType);
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestDeleteRecording { Id = id, Delete = true })).Success);
            Assert.Empty((await a.Request<ResponseRecordings>(new RequestGetRecordings { After = At(day), Before = At(day.AddDays(1)), Filter = new ParticipantFilter() })).Records);
            // A second deletion of the same ID gives InvalidOperation.
            Assert.Equal(ErrorCodes.InvalidOperation, (await a.Request<ResponseAcknowledge>(new RequestDeleteRecording { Id = id, Delete = true })).ErrorType);
        }
        finally
        {
            // The row is removed even when an assertion failed earlier.
            await Fixtures.Sql("delete from recordings where id_recording=$1", id);
            Directory.Delete(root, true);
        }
    }
}

/// <summary>
/// A voicemail (an S_VOICEMAIL record of the configuration stand-in) reaching its callee's
/// mailbox, marked heard and deleted through the client library.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class VoiceMailTests
{
    [Fact]
    public async Task VoiceMailIsShownMarkedHeardAndDeleted()
    {
        await using var a = await Client.LogIn();
        // The record key is "<number>/vm<guid>", so each run adds a new voicemail.
        var vm = SOLLAVEX.Configuration.PhoneSystem.Root.CreateStatistics("S_VOICEMAIL", $"{a.Number}/vm{Guid.NewGuid():N}");
        vm["callee"] = a.Number;
        vm["caller"] = "0301234567";
        vm["caller_name"] = "Caller";
        vm["heard"] = "0";
        vm["duration"] = "7";
        vm["created_time"] = System.DateTime.UtcNow.ToString("yyyyMMddHHmmss.fff");
        // Nothing reaches the system until update() writes the fields.
        vm.update();
        try
        {
            var box = await a.WaitFor<MyExtensionInfo>(m => m.VoiceMailBox?.Items.Any(v => v.Id == vm.ID) == true);
            var shown = box.VoiceMailBox.Items.Single(v => v.Id == vm.ID);
            // heard "0" is shown as IsNew.
            Assert.True(shown.IsNew);
            Assert.Equal("0301234567", shown.CallerId);

            Assert.True((await a.Request<ResponseAcknowledge>(new RequestSetVoiceMailHeard { Id = vm.ID, IsHeard = true })).Success);
            Assert.Equal("1", SOLLAVEX.Configuration.PhoneSystem.Root.GetByID("S_VOICEMAIL", vm.ID)["heard"]);

            Assert.True((await a.Request<ResponseAcknowledge>(new RequestDeleteVoiceMail { Id = vm.ID })).Success);
            // After the deletion, GetByID returns null for the ID.
            Assert.Null(SOLLAVEX.Configuration.PhoneSystem.Root.GetByID("S_VOICEMAIL", vm.ID));
            // gone from the mailbox once the server has taken the deletion in
            var again = await Fixtures.Until(() => a.Request<ResponseAcknowledge>(new RequestDeleteVoiceMail { Id = vm.ID }), r => r.ErrorType == ErrorCodes.FileNotFound);
            Assert.Equal(ErrorCodes.FileNotFound, again.ErrorType);
        }
        finally
        {
            // The null check covers the normal path, where the test already deleted the record.
            SOLLAVEX.Configuration.PhoneSystem.Root.GetByID("S_VOICEMAIL", vm.ID)?.Delete();
        }
    }
}

/// <summary>
/// A recording and voicemails (from the mailbox, and archived on the voicemail storage, here a
/// local FTP server) played on the user's phone: a service call to the PlayFile route point.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class PlayTests(Part015.FtpServerFixture ftp) : IClassFixture<Part015.FtpServerFixture>
{
    /// <summary>The route point whose phone plays files, and its registration.</summary>
    static (SOLLAVEX.Configuration.RoutePoint, SOLLAVEX.Configuration.RegistrarRecord, bool Made) PlayService()
    {
        // the system's route point where there is one (025's adjuster makes it with the other predefined ones), else the test's own
        var rp = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber("PlayFile") as SOLLAVEX.Configuration.RoutePoint;
        // made is true only when this test created the route point, and only then does the finally
        // block delete it.
        var made = rp == null;
        if (made) (rp = SOLLAVEX.Configuration.PhoneSystem.Root.GetTenant().CreateRoutePoint("PlayFile", "")).Save();
        // The registration gives the route point a contact, so the server has a phone to send the
        // service call to.
        var phone = new SOLLAVEX.Configuration.RegistrarRecord { DN = rp, Contact = "sip:PlayFile@127.0.0.1:5062" };
        phone.Save();
        return (rp, phone, made);
    }

    /// <summary>The files the phone was asked to play for the extension.</summary>
    static string[] PlayedFor(string ext) => SOLLAVEX.Configuration.PhoneSystem.Root.GetAll<SOLLAVEX.Configuration.CoreCommand>()
        .Where(c => c.Name == "service-call" && c.Args.GetValueOrDefault("extension") == ext).Select(c => c.Args["filename"]).ToArray();

    [Fact]
    public async Task RecordingIsPlayedOnTheUsersPhone()
    {
        await using var a = await Client.LogIn(e => e.SetProperty("SEERECORDING", "1"));
        var day = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 3650));
        var root = Directory.CreateTempSubdirectory("rec049").FullName;
        using var _ = Fixtures.Parameters(("CALLRECORDSROOT", root));
        var id = await RecordingTests.Recording(day, a.Number);
        var (rp, phone, made) = PlayService();
        try
        {
            // The file path is the root plus recording_url, for example
            // root/<number>/rec-<guid>.wav.
            var file = Path.Combine(root, await Fixtures.Scalar<string>("select recording_url from recordings where id_recording=$1", id));
            // The row exists but the file does not, so the first play fails with FileNotFound.
            Assert.Equal(ErrorCodes.FileNotFound, (await a.Request<ResponseAcknowledge>(new RequestPlayRecording { Id = id })).ErrorType);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, [1, 2, 3]);
            var played = await Fixtures.Until(() => a.Request<ResponseAcknowledge>(new RequestPlayRecording { Id = id }), r => r.Success == true);
            Assert.True(played.Success, played.Message);
            // Exactly one service call is expected, and its filename is the file's full local
            // path.
            Assert.Equal([file], PlayedFor(a.Number));
        }
        finally
        {
            await Fixtures.Sql("delete from recordings where id_recording=$1", id);
            Directory.Delete(root, true);
            phone.Delete();
            if (made) rp.Delete();
        }
    }

    /// <summary>
    /// pv_archived "1" marks the voicemail as held on the remote storage, and "0" as held in the
    /// local mailbox.
    /// </summary>
    static SOLLAVEX.Configuration.Statistics VoiceMail(string callee, bool archived)
    {
        var vm = SOLLAVEX.Configuration.PhoneSystem.Root.CreateStatistics("S_VOICEMAIL", $"{callee}/vm{Guid.NewGuid():N}");
        vm["callee"] = callee;
        vm["caller"] = "0301234567";
        vm["heard"] = "0";
        vm["duration"] = "3";
        vm["pv_archived"] = archived ? "1" : "0";
        vm["created_time"] = System.DateTime.UtcNow.ToString("yyyyMMddHHmmss.fff");
        vm.update();
        return vm;
    }

    [Fact]
    public async Task VoiceMailIsPlayedFromTheMailboxOrTheArchive()
    {
        await using var a = await Client.LogIn();
        var root = Directory.CreateTempSubdirectory("vmbox").FullName;
        var storage = GenericUtilsNet.ParameterDefinitions.RemoteStorage.Name;
        // The mailbox root is the temporary directory, and the remote storage parameters start out
        // blank before the calls below set them.
        using var _ = Fixtures.Parameters(("VOICEMAILBOX_PATH", root), (storage, ""), ("VMAIL_REMOTE_ENABLE", ""), ("VMAIL_REMOTE_FOLDER", ""));
        var ps = SOLLAVEX.Configuration.PhoneSystem.Root;
        // The FTP location is the fixture's "archive" path with the fixture's credentials, written
        // to the phone system.
        new _BRIVOLIA.Filesystem.LocationSettings { FileSystemType = _BRIVOLIA.Filesystem.FileSystemType.Ftp, FtpPath = ftp.Url("archive"), FtpUser = Part015.FtpServerFixture.User, FtpPassword = Part015.FtpServerFixture.Password }.Write(ps);
        _BRIVOLIA.Filesystem.RemoteStorageService.SetEnabled(ps, _BRIVOLIA.Filesystem.RemoteStorageSubsystem.VMAIL, true, null);
        // With voicemail storage switched on and its folder set to "Vm", archived files are looked
        // up under archive/Vm on the FTP root.
        _BRIVOLIA.Filesystem.RemoteStorageService.SetFolder(ps, _BRIVOLIA.Filesystem.RemoteStorageSubsystem.VMAIL, "Vm", null);
        var (rp, phone, made) = PlayService();
        var inBox = VoiceMail(a.Number, false);
        var archived = VoiceMail(a.Number, true);
        try
        {
            // The wait is on the archived voicemail, the second one made.
            await a.WaitFor<MyExtensionInfo>(m => m.VoiceMailBox?.Items.Any(v => v.Id == archived.ID) == true);
            // The mailbox file is root/Extensions/<number>/vm<guid>.wav, where GetFileName takes
            // the last segment of the key "<number>/vm<guid>".
            var local = Path.Combine(root, "Extensions", a.Number, Path.GetFileName(inBox.GetName()) + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            File.WriteAllBytes(local, [1, 2, 3]);
            // The remote path lies under the FTP server's root, following the folders set above.
            var remote = Path.Combine(ftp.Root, "archive", "Vm", a.Number, Path.GetFileName(archived.GetName()) + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(remote)!);
            File.WriteAllBytes(remote, [4, 5, 6]);

            var played = await Fixtures.Until(() => a.Request<ResponseAcknowledge>(new RequestPlayVoiceMail { Id = inBox.ID }), r => r.Success == true);
            Assert.True(played.Success, played.Message);
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestPlayVoiceMail { Id = archived.ID })).Success);
            var files = PlayedFor(a.Number);
            // The mailbox voicemail is played first and by its own path.
            Assert.Equal(local, files[0]);
            // the archived one is fetched from the storage into a file of its own
            Assert.Equal([4, 5, 6], File.ReadAllBytes(files[1]));
        }
        finally
        {
            inBox.Delete();
            archived.Delete();
            phone.Delete();
            if (made) rp.Delete();
            Directory.Delete(root, true);
        }
    }
}
