/*
 * Drives the voicemail settings, prompt set and firmware endpoints through XapiHost's client. It
 * checks the HTTP results and also the state left in the phone system: parameters, S_VOICEMAIL
 * statistics rows, files on disk and queued core commands. Each test saves the parameters it
 * changes, makes its own objects and files, and puts back or removes them in finally. Ok is the
 * shared assertion helper, and background work is waited for by polling with fixed limits.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Net.Http.Headers;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area D and E: voicemail transcription languages and purge, prompt sets and firmwares, through
/// the test host. Keys and names start 627.
/// </summary>
[Collection(XapiCollection.Name)]
public class VoicemailPromptsTests
{
    /// <summary>
    /// Wraps a raw JSON string as a UTF-8 application/json request body.
    /// </summary>
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Asserts the status code and returns the parsed body. When the body is empty or does not
    /// start with '{', as with 204 No Content, it returns default instead.
    /// </summary>
    static async Task<JsonElement> Ok(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        // The failure message carries the numeric status and the body.
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {body}");
        // Clone gives an element that stands apart from its JsonDocument; callers read properties
        // only where an object body is expected.
        return body.Length == 0 || !body.StartsWith('{') ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    [Fact]
    public async Task Transcription_languages_are_listed_and_purging_voicemails_keeps_the_archived_ones_then_measures_the_folder()
    {
        var ps = XapiHost.Ps;
        var languages = ps.GetParameterValue("VMAIL_TRANSCRIBE_LANGUAGES");
        // Setting the list to a single entry lets the listing be checked with Assert.Single.
        ps.SetParameter("VMAIL_TRANSCRIBE_LANGUAGES", """[ { "Code": "en-627", "Name": "English 627" } ]""");
        var kept = ps.CreateStatistics("S_VOICEMAIL", "627archived");
        kept["pv_archived"] = "1";
        kept.update();
        var purged = ps.CreateStatistics("S_VOICEMAIL", "627new");
        purged["pv_archived"] = "0";
        purged.update();
        var usedSpace = ps.GetParameterValue("VMAIL_USED_SPACE");
        // "-1" marks the size as not yet measured, so the poll further down can tell when a new
        // value has been written.
        ps.SetParameter("VMAIL_USED_SPACE", "-1");
        // The voicemail folder an installed system names.
        var box = ps.GetParameterValue("VOICEMAILBOX_PATH");
        var folder = Directory.CreateTempSubdirectory("627vmail").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Extensions", "627"));
        // The file holds exactly 627 bytes and is the only file in the folder, which is the size
        // the test later expects in VMAIL_USED_SPACE. System.IO.File is written out in full
        // because this class's File method hides the type name.
        System.IO.File.WriteAllBytes(Path.Combine(folder, "Extensions", "627", "627.wav"), new byte[627]);
        ps.SetParameter("VOICEMAILBOX_PATH", folder);
        using var client = XapiHost.Client();
        try
        {
            var listed = await Ok(await client.GetAsync("/xapi/v1/VoicemailSettings/Pbx.GetTranscribeLanguages()"));
            // Only the one entry set above may be listed.
            var language = Assert.Single(listed.GetProperty("value").EnumerateArray());
            Assert.Equal("en-627", language.GetProperty("Code").GetString());

            // The purge answers 204 at once.
            await Ok(await client.PostAsync("/xapi/v1/VoicemailSettings/Pbx.DeleteAllUserVoicemails", Json("{}")), HttpStatusCode.NoContent);
            // The purge runs in the background.
            for (var i = 0; i < 100 && ps.InitializeStatistics("S_VOICEMAIL").Any(s => s.Key == "627new"); i++) await Task.Delay(100);
            // The row with pv_archived "0" must be gone and the row with "1" must remain.
            var left = ps.InitializeStatistics("S_VOICEMAIL").Select(s => s.Key).ToArray();
            Assert.DoesNotContain("627new", left);
            Assert.Contains("627archived", left);

            // Then the voicemail folder's size is measured again: the run keeps its place until it
            // triggers the VMAIL_USED_SPACE job, after the fixed minute the code waits.
            var operations = XapiHost.Services.GetRequiredService<XAPI.Services.ILongRunningOperations>();
            // TryStart returning false shows that an operation under that name is still running.
            Assert.False(operations.TryStart("DeleteAllUserVoicemails", () => Task.CompletedTask));
            Assert.True(await XapiHost.Services.GetRequiredService<Quartz.IScheduler>().CheckExists(new Quartz.JobKey("VMAIL_USED_SPACE")));
            // The poll allows up to 900 × 100 ms, about 90 s, which is longer than the minute the
            // job waits.
            for (var i = 0; i < 900 && ps.GetParameterValue("VMAIL_USED_SPACE") == "-1"; i++) await Task.Delay(100);
            Assert.Equal("627", ps.GetParameterValue("VMAIL_USED_SPACE"));
        }
        finally
        {
            if (box is null) ps.DeleteParameter("VOICEMAILBOX_PATH"); else ps.SetParameter("VOICEMAILBOX_PATH", box);
            Directory.Delete(folder, true);
            if (usedSpace is null) ps.DeleteParameter("VMAIL_USED_SPACE"); else ps.SetParameter("VMAIL_USED_SPACE", usedSpace);
            // Every 627 row is removed, including any the purge did not reach; the == true guards
            // against null keys.
            foreach (var s in ps.InitializeStatistics("S_VOICEMAIL").Where(s => s.Key?.StartsWith("627") == true).ToArray()) s.Delete();
            if (languages is null) ps.DeleteParameter("VMAIL_TRANSCRIBE_LANGUAGES"); else ps.SetParameter("VMAIL_TRANSCRIBE_LANGUAGES", languages);
        }
    }

    /// <summary>A WAV file the phone system plays: PCM, 8 kHz, 16 bit, mono.</summary>
    static byte[] Wav(int samples = 800)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after this field: 4 bytes of "WAVE", 24 of fmt chunk and
        // 8 of data header make 36, plus the data. For 100 samples that is 236.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        // A 16-byte fmt chunk: format 1 (PCM), 1 channel, 8000 Hz, byte rate 16000 (8000 × 2),
        // block align 2, 16 bits.
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        // The samples are deterministic, so two calls with the same count give equal arrays, which
        // the byte comparisons rely on.
        for (var i = 0; i < samples; i++) w.Write((short)(i * 37));
        // Flush moves any buffered bytes into the stream before ToArray reads it.
        w.Flush();
        return ms.ToArray();
    }

    static MultipartFormDataContent File(string name, byte[] content)
    {
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // The upload is a multipart form with one part named "file", carrying the given file name
        // and an audio/wav type.
        return new MultipartFormDataContent { { file, "file", name } };
    }

    [Fact]
    public async Task A_prompt_set_is_copied_made_active_its_prompt_downloaded_and_replaced_and_the_copy_deleted()
    {
        var ps = XapiHost.Ps;
        // A GUID in the folder name keeps each run's set apart.
        var folder = "627set-" + Guid.NewGuid().ToString("N");
        var dir = ps.GetPromptSetDir(folder);
        Directory.CreateDirectory(dir);
        // SetInfo.xml declares the single prompt P627 with its file p627.wav, matching the prompt
        // record saved below.
        System.IO.File.WriteAllText(Path.Combine(dir, "SetInfo.xml"), $"""
            <promptset><info language="en" id="{folder}" name="627 set" version="1" system="0"><description>627</description><langopts num_style="0"/></info><prompts><prompt id="P627" file="p627.wav"><description>627</description></prompt></prompts></promptset>
            """);
        System.IO.File.WriteAllBytes(Path.Combine(dir, "p627.wav"), Wav(100));
        var set = ps.CreatePromptSet("627 set", folder, "en", "en-US");
        set.Prompts = [set.CreatePrompt("P627", "p627.wav", "six two seven")];
        set.Save();
        // SetActive changes this parameter, so its old value is kept for putting back.
        var active = ps.GetParameterValue("ACPRMSET");
        using var client = XapiHost.Client();
        // null and 0 tell the finally block that no copy was made.
        string copyDir = null;
        int copyId = 0;
        try
        {
            // The copy is created under a new name and answers 201 with its Id.
            var copy = await Ok(await client.PostAsync($"/xapi/v1/PromptSets({set.ID})/Pbx.Copy", Json("""{ "overrides": { "PromptSetName": "627 copy" } }""")), HttpStatusCode.Created);
            copyId = copy.GetProperty("Id").GetInt32();
            var copied = ps.GetByID<PromptSet>(copyId);
            copyDir = ps.GetPromptSetDir(copied.Folder);
            // The copy has the same wave bytes, and its SetInfo.xml carries the new name.
            Assert.Equal(Wav(100), System.IO.File.ReadAllBytes(Path.Combine(copyDir, "p627.wav")));
            Assert.Contains("name=\"627 copy\"", System.IO.File.ReadAllText(Path.Combine(copyDir, "SetInfo.xml")));
            // A second copy under the same name is refused as a duplicate.
            var twice = await client.PostAsync($"/xapi/v1/PromptSets({set.ID})/Pbx.Copy", Json("""{ "overrides": { "PromptSetName": "627 copy" } }"""));
            Assert.Equal(HttpStatusCode.BadRequest, twice.StatusCode);
            Assert.Contains("WARNINGS.XAPI.DUPLICATE", await twice.Content.ReadAsStringAsync());

            await Ok(await client.PostAsync($"/xapi/v1/PromptSets({copyId})/Pbx.SetActive", Json("{}")), HttpStatusCode.NoContent);
            Assert.Equal("627 copy", (await Ok(await client.GetAsync("/xapi/v1/PromptSets/Pbx.GetActive()"))).GetProperty("PromptSetName").GetString());

            var download = await client.GetAsync($"/xapi/v1/PromptSets({set.ID})/DownloadPrompt?promptId=P627");
            Assert.Equal(HttpStatusCode.OK, download.StatusCode);
            Assert.Equal(Wav(100), await download.Content.ReadAsByteArrayAsync());
            // Uploading 400 samples must replace the original set's file on disk.
            await Ok(await client.PostAsync($"/xapi/v1/PromptSets({set.ID})/UploadPrompt?promptId=P627", File("new627.wav", Wav(400))), HttpStatusCode.NoContent);
            Assert.Equal(Wav(400), System.IO.File.ReadAllBytes(Path.Combine(dir, "p627.wav")));
            // A shorter recording replaces the longer one whole, with no old bytes left after it.
            await Ok(await client.PostAsync($"/xapi/v1/PromptSets({set.ID})/UploadPrompt?promptId=P627", File("old627.wav", Wav(100))), HttpStatusCode.NoContent);
            Assert.Equal(Wav(100), System.IO.File.ReadAllBytes(Path.Combine(dir, "p627.wav")));
            // A body that is not a wave file is refused.
            var refused = await client.PostAsync($"/xapi/v1/PromptSets({set.ID})/UploadPrompt?promptId=P627", File("new627.mp3", Encoding.ASCII.GetBytes("ID3 not a wave")));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/xapi/v1/PromptSets({set.ID})/DownloadPrompt?promptId=P999")).StatusCode);
            // Recording the prompt by phone asks the core for a call to the extension that records into its file.
            var since = DateTime.UtcNow;
            await Ok(await client.PostAsync($"/xapi/v1/PromptSets({set.ID})/Pbx.RecordPrompt", Json("""{ "promptId": "P627", "extension": "000" }""")), HttpStatusCode.NoContent);
            // Only make-call commands queued since the request are looked at, so older commands
            // cannot match.
            var call = ps.GetAll<CoreCommand>().Last(c => c.Name == "make-call" && c.Time >= since);
            Assert.Equal(("RecordFile", "000", Path.Combine(dir, "p627.wav")), (call.Args["kind"], call.Args["extension"], call.Args["filename"]));
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/xapi/v1/PromptSets({set.ID})/Pbx.RecordPrompt", Json("""{ "promptId": "P999", "extension": "000" }"""))).StatusCode);

            // The old active set is put back before the copy is deleted, so the copy is no longer
            // the one ACPRMSET names.
            if (active is null) ps.DeleteParameter("ACPRMSET"); else ps.SetParameter("ACPRMSET", active);
            await Ok(await client.DeleteAsync($"/xapi/v1/PromptSets({copyId})"), HttpStatusCode.NoContent);
            // Deleting removes both the record and the copy's folder.
            Assert.Null(ps.GetByID<PromptSet>(copyId));
            Assert.False(Directory.Exists(copyDir));
        }
        finally
        {
            // This runs again here so a failure earlier in the test still puts the parameter back.
            if (active is null) ps.DeleteParameter("ACPRMSET"); else ps.SetParameter("ACPRMSET", active);
            if (copyId != 0) ps.GetByID<PromptSet>(copyId)?.Delete();
            if (copyDir != null && Directory.Exists(copyDir)) Directory.Delete(copyDir, true);
            ps.GetByID<PromptSet>(set.ID)?.Delete();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task A_firmware_is_uploaded_for_a_phone_template_listed_pushed_and_deleted_and_refused_while_multiple_firmwares_are_off()
    {
        var ps = XapiHost.Ps;
        var multiple = ps.GetParameterValue("IPPHONE_MULTI_FIRMWARES");
        using var client = XapiHost.Client();
        // The model name is escaped, since it contains a space.
        var url = "/xapi/v1/Firmwares/generic_phone.xml/UploadFirmware?model=" + Uri.EscapeDataString("Generic Phone");
        string id = null;
        try
        {
            ps.SetParameter("IPPHONE_MULTI_FIRMWARES", "0");
            // While IPPHONE_MULTI_FIRMWARES is "0", an upload is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync(url, File("fw627.bin", [6, 2, 7]))).StatusCode);

            ps.SetParameter("IPPHONE_MULTI_FIRMWARES", "1");
            await Ok(await client.PostAsync(url, File("fw627.bin", [6, 2, 7])), HttpStatusCode.NoContent);
            // Assert.Single with a filter finds the uploaded file among any other listed
            // firmwares.
            var firmware = Assert.Single((await Ok(await client.GetAsync("/xapi/v1/Firmwares"))).GetProperty("value").EnumerateArray(),
                f => f.GetProperty("Filename").GetString() == "fw627.bin");
            id = firmware.GetProperty("Id").GetString();
            var twice = await client.PostAsync(url, File("fw627.bin", [6, 2, 7]));
            Assert.Equal(HttpStatusCode.BadRequest, twice.StatusCode);
            Assert.Contains("WARNINGS.XAPI.DUPLICATE", await twice.Content.ReadAsStringAsync());

            // The id is escaped inside the quoted OData key.
            await Ok(await client.PostAsync($"/xapi/v1/Firmwares('{Uri.EscapeDataString(id)}')/Pbx.PushFirmwareForPhones", Json("{}")), HttpStatusCode.NoContent);
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/xapi/v1/Firmwares('none627.bin')/Pbx.PushFirmwareForPhones", Json("{}"))).StatusCode);
            // No phone of the system is of its model: the state counts its file as one the cleanup removes.
            Assert.Contains((await Ok(await client.GetAsync("/xapi/v1/Firmwares/Pbx.GetFirmwareState()"))).GetProperty("FileNames").EnumerateArray(), f => f.GetString().EndsWith("fw627.bin"));

            await Ok(await client.DeleteAsync($"/xapi/v1/Firmwares('{Uri.EscapeDataString(id)}')"), HttpStatusCode.NoContent);
            Assert.DoesNotContain((await Ok(await client.GetAsync("/xapi/v1/Firmwares"))).GetProperty("value").EnumerateArray(), f => f.GetProperty("Filename").GetString() == "fw627.bin");
            // Clearing id stops the finally block from deleting the firmware a second time.
            id = null;

            // Uploaded again, it is removed by the cleanup, with its file.
            await Ok(await client.PostAsync(url, File("fw627.bin", [6, 2, 7])), HttpStatusCode.NoContent);
            // The cleanup endpoint must drop the firmware from both the list and the state.
            await Ok(await client.PostAsync("/clean", Json("{}")));
            Assert.DoesNotContain((await Ok(await client.GetAsync("/xapi/v1/Firmwares"))).GetProperty("value").EnumerateArray(), f => f.GetProperty("Filename").GetString() == "fw627.bin");
            Assert.DoesNotContain((await Ok(await client.GetAsync("/xapi/v1/Firmwares/Pbx.GetFirmwareState()"))).GetProperty("FileNames").EnumerateArray(), f => f.GetString().EndsWith("fw627.bin"));
        }
        finally
        {
            // The delete is only attempted and its reply is not checked, so cleanup goes on to put
            // the parameter back.
            if (id != null) await client.DeleteAsync($"/xapi/v1/Firmwares('{Uri.EscapeDataString(id)}')");
            if (multiple is null) ps.DeleteParameter("IPPHONE_MULTI_FIRMWARES"); else ps.SetParameter("IPPHONE_MULTI_FIRMWARES", multiple);
        }
    }
}
