/*
 * Drives the prompt, playlist, recording, backup and logo endpoints of the test host end to end.
 * Wav builds a small wave file and File wraps bytes as the multipart "file" field that the uploads
 * here use, while Json and Read build request bodies and parse successful replies. Each test makes
 * its own files, rows, groups or parameter values, with random or GUID suffixes so runs do not
 * share names. Each test also restores the parameters and deletes what it made in finally blocks,
 * and where removal is asserted the listing is read again afterwards.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ConfigurationManagementModel;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area E: custom prompts, playlists and recordings through the test host, with files and rows of
/// the tests' own; backups and phone logos refused at the Enterprise policy the test sign-in never
/// passes, and their anonymous downloads refused with a bad secret or key.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class MediaJobsTests
{
    /// <summary>A WAV file the phone system plays: PCM, 8 kHz, 16 bit, mono.</summary>
    static byte[] Wav(int samples = 800)
    {
        // BinaryWriter writes little-endian values, the byte order of the wave format. With the
        // default 800 samples the data part is 1,600 bytes and the whole file is 1,644.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after its own field: 36 header bytes from WAVE up to the
        // data size, plus two bytes per sample. That makes 36 + 800 × 2 = 1,636 for the default.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        // The format chunk is 16 bytes: format 1 (PCM), one channel, 8,000 samples a second,
        // 16,000 bytes a second (8,000 × 2), block align 2 and 16 bits a sample. This matches the
        // 8 kHz mono PCM form the prompt upload accepts.
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        // The samples are a ramp, so the data is not all zeros. i × 37 stays within a short for up
        // to 885 samples (885 × 37 = 32,745), and the tests ask for at most 800.
        for (var i = 0; i < samples; i++) w.Write((short)(i * 37));
        // Flushing before ToArray puts anything the writer still holds into the stream before it
        // is copied.
        w.Flush();
        return ms.ToArray();
    }

    static MultipartFormDataContent File(string name, byte[] content)
    {
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(content);
        // Every part is labelled audio/wav, whatever name or bytes it carries, including the .mp3,
        // .txt and logo uploads below.
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // The name given here is what the prompt is then listed under, as the Filename match in
        // the first test shows.
        form.Add(file, "file", name);
        return form;
    }

    static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    static async Task<JsonElement> Read(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // A failed status fails the test with the code and the body, so the server's reason
        // appears in the output.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task A_custom_prompt_is_uploaded_listed_downloaded_by_its_link_recorded_by_a_call_and_deleted()
    {
        // A random five-digit suffix makes a clash with leftovers unlikely. Single below needs
        // exactly one listed prompt of this name.
        var name = $"p62{Random.Shared.Next(10000, 99999)}.wav";
        var wav = Wav();
        using var client = XapiHost.Client();
        // The upload answers 204 with no body, so the listing below is the check that the file was
        // kept.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/xapi/v1/CustomPrompts", File(name, wav))).StatusCode);
        try
        {
            // A file that is no 8 kHz mono PCM wave, or not named .wav, is refused.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await client.PostAsync("/xapi/v1/CustomPrompts", File("x" + name, Encoding.ASCII.GetBytes("not a wave")))).StatusCode);
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await client.PostAsync("/xapi/v1/CustomPrompts", File(name + ".mp3", wav))).StatusCode);

            // Single fails both when the prompt is missing and when two listed prompts share the
            // name.
            var listed = (await Read(await client.GetAsync("/xapi/v1/CustomPrompts"))).GetProperty("value").EnumerateArray()
                .Single(p => p.GetProperty("Filename").GetString() == name);
            var link = listed.GetProperty("FileLink").GetString();
            // The link is fetched with no sign-in at all, so the link alone is enough to get the
            // file back byte for byte.
            using var anonymous = XapiHost.Anonymous();
            Assert.Equal(wav, await anonymous.GetByteArrayAsync(link));

            // Recording by phone asks the core for a call to the extension that records into the prompts folder.
            var since = DateTime.UtcNow;
            var recorded = $"r{name}";
            // The request answers 204 at once. Its effect is checked through the command the host
            // records for the core.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/xapi/v1/CustomPrompts/Pbx.MakeCallRecordCustomPrompt", Json(new { filename = recorded, dn = "000" }))).StatusCode);
            // Only commands at or after since count, and Last takes the newest, so a make-call
            // from an earlier test is not picked up.
            var call = XapiHost.Ps.GetAll<CoreCommand>().Last(c => c.Name == "make-call" && c.Time >= since);
            // The call is of kind RecordFile to extension 000, and its target file keeps the
            // requested name.
            Assert.Equal(("RecordFile", "000", recorded), (call.Args["kind"], call.Args["extension"], Path.GetFileName(call.Args["filename"])));
            // The target file lies in the same folder as the uploaded prompt's full path, so a
            // recording lands among the listed prompts.
            Assert.Equal(Path.GetDirectoryName(listed.GetProperty("Fullpath").GetString()), Path.GetDirectoryName(call.Args["filename"]));
            // ... and is refused for a number that is no extension.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/xapi/v1/CustomPrompts/Pbx.MakeCallRecordCustomPrompt", Json(new { filename = recorded, dn = "no-such" }))).StatusCode);
        }
        finally
        {
            // The delete sits in finally so the prompt goes even when a check above failed; the
            // delete must answer 204 itself.
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/xapi/v1/CustomPrompts('{name}')")).StatusCode);
        }
        // After the delete the listing is read again and must no longer hold the name.
        var after = (await Read(await client.GetAsync("/xapi/v1/CustomPrompts"))).GetProperty("value").EnumerateArray();
        Assert.DoesNotContain(after, p => p.GetProperty("Filename").GetString() == name);
    }

    [Fact]
    public async Task A_groups_prompt_limit_refuses_a_new_prompt_uploaded_or_recorded_but_not_a_replaced_one()
    {
        // A company's owner, whose prompts go to the company's folder, counted against its limit.
        using var mode = new MultiCompanyMode();
        // The group gets a group_owners role so the owner created below can join it in that role.
        var group = XapiHost.Ps.GetTenant().CreateGroup("Prompts62" + Random.Shared.Next(1000, 9999),
            [new RoleDescription { Name = "group_owners", RightsData = "<role name=\"group_owners\"/>" }]);
        // A limit of one prompt: the first upload fits, and any second distinct name goes over.
        group.SetProperty("PROMPTS_MAX_COUNT", "1");
        group.Save();
        // The owner's number is 62 followed by six random digits, eight digits in all.
        var owner = XapiHost.Ps.GetTenant().CreateExtension("62" + Random.Shared.Next(100000, 999999));
        owner.GroupMembership = [group.CreateGroupMember(owner, "<role name=\"group_owners\"/>")];
        owner.Save();
        // The folder is read before the try, so finally can delete it even when an upload fails.
        var folder = group.GetCustomPromptsPath(XapiHost.Ps);
        try
        {
            // The client signs in as the company's owner, so uploads go to the company's folder
            // and count against its limit.
            using var client = XapiHost.Client(owner.Number);
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/xapi/v1/CustomPrompts", File("one.wav", Wav()))).StatusCode);
            // The first upload lands in the company folder, which is what the limit counts.
            Assert.True(System.IO.File.Exists(Path.Combine(folder, "one.wav")));
            var refused = await client.PostAsync("/xapi/v1/CustomPrompts", File("two.wav", Wav()));
            // A second name goes over the limit of one and answers 400, with the warning key in
            // the body.
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("WARNINGS.XAPI.TOO_MANY_PROMPTS", await refused.Content.ReadAsStringAsync());
            // Recording a new name by phone is refused by the same limit.
            refused = await client.PostAsync("/xapi/v1/CustomPrompts/Pbx.MakeCallRecordCustomPrompt", Json(new { filename = "two.wav", dn = owner.Number }));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("WARNINGS.XAPI.TOO_MANY_PROMPTS", await refused.Content.ReadAsStringAsync());
            // Replacing the prompt there is, by upload or by phone, is no new prompt.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/xapi/v1/CustomPrompts", File("one.wav", Wav(400)))).StatusCode);
            // Recording over the existing name is accepted too.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/xapi/v1/CustomPrompts/Pbx.MakeCallRecordCustomPrompt", Json(new { filename = "one.wav", dn = owner.Number }))).StatusCode);
            // Exactly one.wav is left in the folder, so the refused names left no file behind.
            Assert.Equal(["one.wav"], Directory.GetFiles(folder).Select(Path.GetFileName));
        }
        finally
        {
            // The company folder is removed with everything in it, then the owner, then the group
            // it belongs to. ?. skips a lookup that finds nothing.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            XapiHost.Ps.GetByID<Extension>(owner.ID)?.Delete();
            XapiHost.Ps.GetByID<Group>(group.ID)?.Delete();
        }
    }

    [Fact]
    public async Task A_playlist_folder_takes_wave_files_which_are_downloaded_and_deleted()
    {
        var key = $"pl62{Random.Shared.Next(10000, 99999)}";
        var wav = Wav(400);
        // The prompts folder of an installed system, which playlists keep their folders in.
        var prompts = Path.Combine(Path.GetTempPath(), "prompts62-" + Guid.NewGuid().ToString("N"));
        // The current prompt path is saved so finally can put it back, as an empty string when it
        // was unset.
        var before = XapiHost.Ps.GetParameterValue("IVRPROMPTPATH");
        // IVRPROMPTPATH points at a fresh temporary folder, so the playlist folders are made
        // there.
        XapiHost.Ps.SetParameter("IVRPROMPTPATH", prompts);
        using var client = XapiHost.Client();
        try
        {
        // Creating the playlist must succeed; its folder is expected at Playlist/key under the
        // prompt path, as the check after deletion shows.
        await Read(await client.PostAsync("/xapi/v1/Playlists", Json(new { Name = key })));
        try
        {
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/xapi/v1/Playlists/{key}/Files", File("song.wav", wav))).StatusCode);
            // The same wave bytes under a .txt name answer 415.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await client.PostAsync($"/xapi/v1/Playlists/{key}/Files", File("song.txt", wav))).StatusCode);
            var playlist = await Read(await client.GetAsync($"/xapi/v1/Playlists('{key}')"));
            // The playlist lists only the accepted song.wav.
            Assert.Equal(["song.wav"], playlist.GetProperty("Files").EnumerateArray().Select(f => f.GetString()));
            // Downloading by playlist key and file name returns the uploaded bytes unchanged.
            Assert.Equal(wav, await client.GetByteArrayAsync($"/xapi/v1/Playlists/Pbx.DownloadPlaylistFile(playlistKey='{key}',fileName='song.wav')"));
            // Only the wave files the playlist lists are served, not other files in its folder.
            System.IO.File.WriteAllText(Path.Combine(playlist.GetProperty("RepositoryPath").GetString(), "notes.txt"), "notes");
            // notes.txt exists in RepositoryPath but is not in the playlist's list, so asking for
            // it answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/xapi/v1/Playlists/Pbx.DownloadPlaylistFile(playlistKey='{key}',fileName='notes.txt')")).StatusCode);

            // After the file is deleted through the JSON action, the same download answers 404.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/xapi/v1/Playlists/Pbx.DeletePlaylistFile", Json(new { playlistKey = key, fileName = "song.wav" }))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/xapi/v1/Playlists/Pbx.DownloadPlaylistFile(playlistKey='{key}',fileName='song.wav')")).StatusCode);
        }
        finally
        {
            // The playlist is deleted in finally, so it goes even when a check failed.
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/xapi/v1/Playlists('{key}')")).StatusCode);
        }
        // Once deleted, the playlist is not found and its Playlist/key folder under the prompt
        // path is gone.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/xapi/v1/Playlists('{key}')")).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(prompts, "Playlist", key)));
        }
        finally
        {
            // The prompt path is restored before the temporary folder is removed with whatever is
            // left in it.
            XapiHost.Ps.SetParameter("IVRPROMPTPATH", before ?? "");
            if (Directory.Exists(prompts)) Directory.Delete(prompts, true);
        }
    }

    [Fact]
    public async Task Recordings_are_listed_from_the_view_and_downloaded_one_by_one_and_zipped()
    {
        var folder = Path.Combine(Path.GetTempPath(), "rec62-" + Guid.NewGuid().ToString("N"));
        // The recordings root is a fresh folder with a 000 subfolder, because the recording's
        // relative URL begins with 000/.
        Directory.CreateDirectory(Path.Combine(folder, "000"));
        var before = XapiHost.Ps.GetParameterValue("CALLRECORDSROOT");
        XapiHost.Ps.SetParameter("CALLRECORDSROOT", folder);
        var db = XapiHost.Services.GetRequiredService<NpgsqlDataSource>();
        var wav = Wav(200);
        // recording_url is stored relative to CALLRECORDSROOT, and the file is written at root
        // plus url so the download can find it.
        var url = $"000/rec62-{Guid.NewGuid():N}.wav";
        await System.IO.File.WriteAllBytesAsync(Path.Combine(folder, url), wav);
        int id;
        // One statement uses data-modifying CTEs to insert the recording and two participants,
        // then returns the new id. The from side is DN 000 named Owner; the other side is caller
        // 5550100 named Caller.
        await using (var cmd = db.CreateCommand("""
            WITH r AS (INSERT INTO recordings (cl_participants_id, recording_url, start_time, end_time) VALUES (0, @url, '2006-03-01 10:00+00', '2006-03-01 10:01+00') RETURNING id_recording),
                 p AS (INSERT INTO recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, is_from)
                       SELECT id_recording, 0, '000', '000', 'Owner', true FROM r UNION ALL SELECT id_recording, 1, NULL, '5550100', 'Caller', false FROM r)
            SELECT id_recording FROM r
            """))
        {
            cmd.Parameters.AddWithValue("url", url);
            // ExecuteScalar returns the id as an object, and the cast requires an int.
            id = (int)(await cmd.ExecuteScalarAsync())!;
        }
        try
        {
            // Multi-company mode is on for the listing and downloads, and goes back when the try
            // block ends, before the row is deleted.
            using var mode = new MultiCompanyMode();
            using var client = XapiHost.Client();
            // Filtering by the new id keeps other recordings out, and Single requires exactly one
            // row.
            var row = Assert.Single((await Read(await client.GetAsync($"/xapi/v1/Recordings?$filter=Id eq {id}"))).GetProperty("value").EnumerateArray());
            // FromDn and FromDisplayName come from the participant with is_from true;
            // ToCallerNumber and ToDisplayName come from the other participant.
            Assert.Equal(("000", "Owner", "5550100", "Caller"), (row.GetProperty("FromDn").GetString(), row.GetProperty("FromDisplayName").GetString(),
                row.GetProperty("ToCallerNumber").GetString(), row.GetProperty("ToDisplayName").GetString()));

            Assert.Equal(wav, await client.GetByteArrayAsync($"/xapi/v1/Recordings/Pbx.DownloadRecording(recId={id})"));
            // A negative id answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/xapi/v1/Recordings/Pbx.DownloadRecording(recId=-1)")).StatusCode);

            // A browser posts the form with its token in it, as the console reads it for this download.
            var zipped = await client.PostAsync("/xapi/v1/Recordings/DownloadRecordings", new FormUrlEncodedContent([new("ids", id.ToString()), new("ids", "-1"), new("access_token", client.DefaultRequestHeaders.Authorization.Parameter)]));
            Assert.Equal(HttpStatusCode.OK, zipped.StatusCode);
            using (var zip = new ZipArchive(new MemoryStream(await zipped.Content.ReadAsByteArrayAsync())))
            {
                // The archive holds one entry, named as the recording file, so the id -1 added
                // nothing.
                var entry = Assert.Single(zip.Entries);
                Assert.Equal(Path.GetFileName(url), entry.Name);
            }

            var settings = await Read(await client.GetAsync("/xapi/v1/Recordings/Pbx.GetRecordingRepositorySettings()"));
            // The repository settings report the CALLRECORDSROOT set above.
            Assert.Equal(folder, settings.GetProperty("RecordingPath").GetString());
        }
        finally
        {
            // The row is deleted by id in finally; after that the parameter is restored and the
            // folder removed.
            await using (var cmd = db.CreateCommand("DELETE FROM recordings WHERE id_recording = @id"))
            {
                cmd.Parameters.AddWithValue("id", id);
                await cmd.ExecuteNonQueryAsync();
            }
            XapiHost.Ps.SetParameter("CALLRECORDSROOT", before ?? "");
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Backups_and_phone_logos_are_refused_at_the_enterprise_policy_and_their_downloads_with_a_bad_key()
    {
        using var client = XapiHost.Client();
        var failover = await client.PostAsync("/xapi/v1/Backups/Pbx.SetBackupFailoverSettings", Json(new { settings = new { } }));
        // An empty settings object is refused with 403 by the policy; if another status comes
        // back, the body is shown.
        Assert.True(failover.StatusCode == HttpStatusCode.Forbidden, $"{failover.StatusCode} {await failover.Content.ReadAsStringAsync()}");
        // A three-byte logo upload is refused by the same policy.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/xapi/v1/CustomCompanyLogo(1)/1", File("logo.png", [1, 2, 3]))).StatusCode);

        using var anonymous = XapiHost.Anonymous();
        // Without sign-in, a backup secret that matches nothing answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync("/xapi/v1/Backups/download/not-a-secret")).StatusCode);
        // A logo name holding a colon answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.GetAsync("/xapi/v1/CustomCompanyLogo/Download/a:b.png")).StatusCode);
        // A well-formed logo name of no existing file answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync($"/xapi/v1/CustomCompanyLogo/Download/none{Guid.NewGuid():N}.png")).StatusCode);
    }
}
