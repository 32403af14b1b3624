using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Puts back the parameters that changed since it was made (removing those that were added).</summary>
internal sealed class ParametersKept : IDisposable
{
    readonly Dictionary<string, string> before = XapiHost.Ps.GetParameters().ToDictionary(p => p.Name, p => p.Value);

    public void Dispose()
    {
        foreach (var p in XapiHost.Ps.GetParameters().Where(p => !p.Name.EndsWith("_USED_SPACE")).ToArray())
            if (!before.TryGetValue(p.Name, out var value)) XapiHost.Ps.DeleteParameter(p.Name);
            else if (value != p.Value) XapiHost.Ps.SetParameter(p.Name, value);
    }
}

/// <summary>Area D: settings singletons patched, read back, audited and a refused value, through the test host.</summary>
[Collection(XapiCollection.Name)]
public class SettingsSingletonsTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Theory]
    [InlineData("ChatLogSettings", "AutoCloseDays", "27", "400")]
    [InlineData("VoicemailSettings", "MinDuration", "627", "-1")]
    [InlineData("GeneralSettingsForPbx", "BusyMonitorTimeout", "627", "5")]
    [InlineData("PhonesSettings", "FanvilUpdateInterval", "627", "2")]
    [InlineData("CallTypesSettings", "Local", "{\"Prefix\":\"627\",\"DigitsLength\":\"7\"}", "{\"Prefix\":\"6a\"}")]
    public async Task A_singleton_writes_the_supplied_field_is_audited_and_refuses_a_value_out_of_range(string singleton, string field, string value, string refused)
    {
        using var kept = new ParametersKept();
        var db = XapiHost.Services.GetRequiredService<NpgsqlDataSource>();
        await using (var max = db.CreateCommand("SELECT coalesce(max(id), 0) FROM audit_log"))
        {
            var start = Convert.ToInt64(await max.ExecuteScalarAsync());
            using var client = XapiHost.Client();
            var before = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/{singleton}")).RootElement;
            var patch = await client.PatchAsync($"/xapi/v1/{singleton}", Json($$"""{ "{{field}}": {{value}} }"""));
            Assert.True(patch.IsSuccessStatusCode, $"{(int)patch.StatusCode} {await patch.Content.ReadAsStringAsync()}");
            var after = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/{singleton}")).RootElement;
            Assert.Equal(value, after.GetProperty(field).GetRawText());
            // Only the supplied field changed.
            foreach (var p in before.EnumerateObject().Where(p => p.Name != field && !p.Name.StartsWith('@') && p.Name != "UsedSpace"))
                Assert.Equal(p.Value.GetRawText(), after.GetProperty(p.Name).GetRawText());

            // The change is audited (written in the background).
            await using var audited = db.CreateCommand("SELECT count(*) FROM audit_log WHERE id > @start AND new_data LIKE @data");
            audited.Parameters.AddWithValue("start", start);
            audited.Parameters.AddWithValue("data", $"%{field}%{value}%");
            for (var i = 0; i < 100 && Convert.ToInt64(await audited.ExecuteScalarAsync()) == 0; i++) await Task.Delay(100);
            Assert.NotEqual(0L, Convert.ToInt64(await audited.ExecuteScalarAsync()));

            var bad = await client.PatchAsync($"/xapi/v1/{singleton}", Json($$"""{ "{{field}}": {{refused}} }"""));
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Equal(value, JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/{singleton}")).RootElement.GetProperty(field).GetRawText());

            await using var clean = db.CreateCommand("DELETE FROM audit_log WHERE id > @start AND new_data LIKE @data");
            clean.Parameters.AddWithValue("start", start);
            clean.Parameters.AddWithValue("data", $"%{field}%{value}%");
            await clean.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task Edition_gated_fields_are_refused_without_a_professional_licence()
    {
        using var kept = new ParametersKept();
        var ps = XapiHost.Ps;
        using var client = XapiHost.Client();

        // The mail server type of the phone system's own relay stays.
        ps.SetParameter("MAIL_SERVER_TYPE", "BRIVOLIA");
        var mail = await client.PatchAsync("/xapi/v1/NotificationSettings", Json("""{ "MailServerType": "Custom" }"""));
        Assert.Equal(HttpStatusCode.BadRequest, mail.StatusCode);
        Assert.Contains("WARNINGS.XAPI.FORBIDDEN_CHANGE", await mail.Content.ReadAsStringAsync());
        Assert.Equal("BRIVOLIA", ps.GetParameterValue("MAIL_SERVER_TYPE"));

        // Voicemail transcription stays off, with its language.
        var transcription = await client.PatchAsync("/xapi/v1/VoicemailSettings", Json("""{ "TranscribeEngine": "Google", "TranscribeLanguage": "en-627" }"""));
        Assert.True(transcription.IsSuccessStatusCode, await transcription.Content.ReadAsStringAsync());
        var voicemail = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/VoicemailSettings")).RootElement;
        Assert.Equal("None", voicemail.GetProperty("TranscribeEngine").GetString());
        Assert.NotEqual("en-627", voicemail.GetProperty("TranscribeLanguage").GetString());

        // The park code moves its DN; the hot-desking code sent with it is not written; a code in use is refused.
        var made = new List<SOLLAVEX.Configuration.DN>();
        foreach (var code in new[] { ps.GetParameterValue("PARK") ?? "*0", ps.GetParameterValue("UNPARK") ?? "*1" })
            if (ps.GetDNByNumber(code) == null)
            {
                var dn = ps.GetTenant().CreateParkExtension(code);
                dn.Save();
                made.Add(dn);
            }
        var park = ps.GetDNByNumber(ps.GetParameterValue("PARK") ?? "*0");
        var parkBefore = park.Number;
        try
        {
            var patch = await client.PatchAsync("/xapi/v1/DialCodeSettings", Json("""{ "DialCodePark": "*627", "DialCodeHotdesking": "*628" }"""));
            Assert.True(patch.StatusCode == HttpStatusCode.NoContent, await patch.Content.ReadAsStringAsync());
            Assert.Equal("*627", ps.GetParameterValue("PARK"));
            Assert.Equal("*627", ps.GetByID<SOLLAVEX.Configuration.DN>(park.ID).Number);
            Assert.NotEqual("*628", JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/DialCodeSettings")).RootElement.GetProperty("DialCodeHotdesking").GetString());

            var used = await client.PatchAsync("/xapi/v1/DialCodeSettings", Json("""{ "DialCodeUnpark": "*627" }"""));
            Assert.Equal(HttpStatusCode.BadRequest, used.StatusCode);
            Assert.Contains("WARNINGS.XAPI.ALREADY_IN_USE", await used.Content.ReadAsStringAsync());
        }
        finally
        {
            foreach (var dn in made) ps.GetByID<SOLLAVEX.Configuration.DN>(dn.ID)?.Delete();
            if (made.All(d => d.ID != park.ID))
            {
                park = ps.GetByID<SOLLAVEX.Configuration.DN>(park.ID);
                park.Number = parkBefore;
                park.Save();
            }
        }
    }
}
