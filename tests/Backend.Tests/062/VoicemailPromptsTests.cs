using System.Net;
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
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    static async Task<JsonElement> Ok(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 || !body.StartsWith('{') ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    [Fact]
    public async Task Transcription_languages_are_listed_and_purging_voicemails_keeps_the_archived_ones()
    {
        var ps = XapiHost.Ps;
        var languages = ps.GetParameterValue("VMAIL_TRANSCRIBE_LANGUAGES");
        ps.SetParameter("VMAIL_TRANSCRIBE_LANGUAGES", """[ { "Code": "en-627", "Name": "English 627" } ]""");
        var kept = ps.CreateStatistics("S_VOICEMAIL", "627archived");
        kept["pv_archived"] = "1";
        kept.update();
        var purged = ps.CreateStatistics("S_VOICEMAIL", "627new");
        purged["pv_archived"] = "0";
        purged.update();
        using var client = XapiHost.Client();
        try
        {
            var listed = await Ok(await client.GetAsync("/xapi/v1/VoicemailSettings/Pbx.GetTranscribeLanguages()"));
            var language = Assert.Single(listed.GetProperty("value").EnumerateArray());
            Assert.Equal("en-627", language.GetProperty("Code").GetString());

            await Ok(await client.PostAsync("/xapi/v1/VoicemailSettings/Pbx.DeleteAllUserVoicemails", Json("{}")), HttpStatusCode.NoContent);
            // The purge runs in the background.
            for (var i = 0; i < 100 && ps.InitializeStatistics("S_VOICEMAIL").Any(s => s.Key == "627new"); i++) await Task.Delay(100);
            var left = ps.InitializeStatistics("S_VOICEMAIL").Select(s => s.Key).ToArray();
            Assert.DoesNotContain("627new", left);
            Assert.Contains("627archived", left);
        }
        finally
        {
            foreach (var s in ps.InitializeStatistics("S_VOICEMAIL").Where(s => s.Key?.StartsWith("627") == true).ToArray()) s.Delete();
            if (languages is null) ps.DeleteParameter("VMAIL_TRANSCRIBE_LANGUAGES"); else ps.SetParameter("VMAIL_TRANSCRIBE_LANGUAGES", languages);
        }
    }
}
