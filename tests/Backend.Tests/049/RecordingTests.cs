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
    static async Task<int> Recording(DateTimeOffset day, string dn)
    {
        var id = await Fixtures.Scalar<int>("insert into recordings (cl_participants_id, recording_url, start_time, end_time, call_type) values (0, $1, $2, $3, 0) returning id_recording",
            $"{dn}/rec-{Guid.NewGuid():N}.wav", day.AddMinutes(5), day.AddMinutes(6));
        await Fixtures.Sql("insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, is_from) values ($1, 0, $2, $2, 'User', true)", id, dn);
        await Fixtures.Sql("insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, is_from) values ($1, 1, '10000', '0301234567', 'Outside', false)", id);
        return id;
    }

    static Timestamp At(DateTimeOffset t) => new() { seconds = t.ToUnixTimeSeconds() };

    [Fact]
    public async Task RecordingIsListedAndDeletedByItsParticipant()
    {
        await using var a = await Client.LogIn(e => { e.SetProperty("DELETERECORDING", "1"); e.SetProperty("SEERECORDING", "1"); });
        await using var other = await Client.LogIn();
        var day = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 3650));
        var root = Directory.CreateTempSubdirectory("rec049").FullName;
        using var _ = Fixtures.Parameters(("CALLRECORDSROOT", root));
        var id = await Recording(day, a.Number);
        try
        {
            var listed = await a.Request<ResponseRecordings>(new RequestGetRecordings { After = At(day), Before = At(day.AddDays(1)), Filter = new ParticipantFilter() });
            var rec = Assert.Single(listed.Records);
            Assert.Equal(id, rec.Id);
            Assert.True(rec.CanDelete);
            Assert.Equal([a.Number, "10000"], rec.Participants.Select(p => p.DN));

            // one who took no part may not delete it
            Assert.Equal(ErrorCodes.NoPermission, (await other.Request<ResponseAcknowledge>(new RequestDeleteRecording { Id = id, Delete = true })).ErrorType);
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestDeleteRecording { Id = id, Delete = true })).Success);
            Assert.Empty((await a.Request<ResponseRecordings>(new RequestGetRecordings { After = At(day), Before = At(day.AddDays(1)), Filter = new ParticipantFilter() })).Records);
            Assert.Equal(ErrorCodes.InvalidOperation, (await a.Request<ResponseAcknowledge>(new RequestDeleteRecording { Id = id, Delete = true })).ErrorType);
        }
        finally
        {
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
        var vm = SOLLAVEX.Configuration.PhoneSystem.Root.CreateStatistics("S_VOICEMAIL", $"{a.Number}/vm{Guid.NewGuid():N}");
        vm["callee"] = a.Number;
        vm["caller"] = "0301234567";
        vm["caller_name"] = "Caller";
        vm["heard"] = "0";
        vm["duration"] = "7";
        vm["created_time"] = System.DateTime.UtcNow.ToString("yyyyMMddHHmmss.fff");
        vm.update();
        try
        {
            var box = await a.WaitFor<MyExtensionInfo>(m => m.VoiceMailBox?.Items.Any(v => v.Id == vm.ID) == true);
            var shown = box.VoiceMailBox.Items.Single(v => v.Id == vm.ID);
            Assert.True(shown.IsNew);
            Assert.Equal("0301234567", shown.CallerId);

            Assert.True((await a.Request<ResponseAcknowledge>(new RequestSetVoiceMailHeard { Id = vm.ID, IsHeard = true })).Success);
            Assert.Equal("1", SOLLAVEX.Configuration.PhoneSystem.Root.GetByID("S_VOICEMAIL", vm.ID)["heard"]);

            Assert.True((await a.Request<ResponseAcknowledge>(new RequestDeleteVoiceMail { Id = vm.ID })).Success);
            Assert.Null(SOLLAVEX.Configuration.PhoneSystem.Root.GetByID("S_VOICEMAIL", vm.ID));
            // gone from the mailbox once the server has taken the deletion in
            var again = await Fixtures.Until(() => a.Request<ResponseAcknowledge>(new RequestDeleteVoiceMail { Id = vm.ID }), r => r.ErrorType == ErrorCodes.FileNotFound);
            Assert.Equal(ErrorCodes.FileNotFound, again.ErrorType);
        }
        finally
        {
            SOLLAVEX.Configuration.PhoneSystem.Root.GetByID("S_VOICEMAIL", vm.ID)?.Delete();
        }
    }
}
