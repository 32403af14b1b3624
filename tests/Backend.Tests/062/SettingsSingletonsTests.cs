/*
 * Drives the settings endpoints under /xapi/v1 through the shared test host and checks what each
 * write leaves in the phone-system parameters and in the audit_log table. ParametersKept snapshots
 * every parameter when it is made and writes the snapshot back on Dispose, so each test opens one
 * with using before it changes anything. Each patch is followed by a GET that reads the singleton
 * back. AuditStart must be taken before the change, so that Audited looks only at audit rows
 * written after it, waits for the background writer and then deletes the rows it matched.
 */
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
    /// <summary>
    /// Snapshot taken when the instance is constructed, keyed by parameter name; a duplicate name
    /// would make ToDictionary throw.
    /// </summary>
    readonly Dictionary<string, string> before = XapiHost.Ps.GetParameters().ToDictionary(p => p.Name, p => p.Value);

    public void Dispose()
    {
        // ToArray fixes the list before any delete or set, so the loop never walks a sequence it
        // is changing. Names ending in _USED_SPACE are skipped, so measured sizes written during a
        // test are neither deleted nor rolled back. Only parameters still present are walked, so
        // one deleted during the test is not recreated.
        foreach (var p in XapiHost.Ps.GetParameters().Where(p => !p.Name.EndsWith("_USED_SPACE")).ToArray())
            if (!before.TryGetValue(p.Name, out var value)) XapiHost.Ps.DeleteParameter(p.Name);
            else if (value != p.Value) XapiHost.Ps.SetParameter(p.Name, value);
    }
}

/// <summary>Area D: settings singletons patched, read back, audited and a refused value, through the test host.</summary>
[Collection(XapiCollection.Name)]
public class SettingsSingletonsTests
{
    /// <summary>
    /// Wraps raw JSON text as a UTF-8 application/json body for PatchAsync.
    /// </summary>
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Each row gives the singleton route, the field patched, its new value as raw JSON, and a
    /// value that must be refused (null skips the refusal check). Optional extras are further
    /// fields sent with the patch, as a JSON fragment without braces, and the field that receives
    /// the refused value when it is not the checked one.
    /// </summary>
    [Theory]
    [InlineData("ChatLogSettings", "AutoCloseDays", "27", "400")]
    [InlineData("VoicemailSettings", "MinDuration", "627", "-1")]
    [InlineData("GeneralSettingsForPbx", "BusyMonitorTimeout", "627", "5")]
    [InlineData("PhonesSettings", "FanvilUpdateInterval", "627", "2")]
    [InlineData("CallTypesSettings", "Local", "{\"Prefix\":\"627\",\"DigitsLength\":\"7\"}", "{\"Prefix\":\"6a\"}")]
    [InlineData("CodecsSettings", "LocalCodecList", "[\"G722\",\"PCMU\"]", "[\"X627\"]")]
    [InlineData("PhoneBookSettings", "ResolvingLength", "9", "5", "\"ResolvingType\":\"PartialMatch\"")]
    [InlineData("MusicOnHoldSettings", "MusicOnHoldRandomize", "true", "\"missing627.wav\"", "\"MusicOnHoldRandomizePerCall\":true", "MusicOnHold1")]
    // Its time zone is left alone: a found one would be handed to the OS (the refused one is not found, so it never is).
    [InlineData("OfficeHours", "SystemLanguage", "\"FR\"", "\"999\"", null, "TimeZoneId")]
    // Its controller refuses no value.
    [InlineData("LoggingSettings", "KeepLogsDays", "27", null, "\"KeepLogs\":true")]
    [InlineData("AntiHackingSettings", "HackAuthRequests", "626", "-1")]
    [InlineData("CDRSettings", "LogSize", "5", "5000", "\"LogType\":\"SingleFileForEachCall\"")]
    // Its other fields are written only while it is enabled.
    [InlineData("E164Settings", "AreaCode", "\"629\"", "\"629456789012345678901234567890123456789012345678901\"", "\"Enabled\":true")]
    [InlineData("GeneralSettingsForApps", "NameOfCustomOutOfOfficeStatus", "\"Away 627\"", "\"brand627\"", null, "BrandUrl")]
    public async Task A_singleton_writes_the_supplied_field_is_audited_and_refuses_a_value_out_of_range(string singleton, string field, string value, string refused, string with = null, string refusedField = null)
    {
        // Opened first, so every parameter the patches below write is put back when the test ends,
        // even after a failed assertion.
        using var kept = new ParametersKept();
        // The codecs an installed phone system holds, the only ones a codec list takes.
        var codecs = new[] { "G722", "PCMU" }.Where(c => XapiHost.Ps.GetCodecByRFCName(c) == null).Select(c => new SOLLAVEX.Configuration.Codec { RFCName = c }).ToArray();
        // Only codecs the phone system lacks are created, and only those are deleted in finally,
        // so codecs that were already present stay.
        foreach (var codec in codecs) codec.Save();
        // Fields supplied with the one checked.
        var others = JsonDocument.Parse($"{{{with}}}").RootElement;
        try
        {
            // Taken before the patch, so Audited only matches rows this change causes.
            var start = await AuditStart();
            using var client = XapiHost.Client();
            // Read before the patch so that afterwards the test can prove no other field moved.
            var before = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/{singleton}")).RootElement;
            // The body is spliced as text. For the ChatLogSettings row it reads { "AutoCloseDays":
            // 27 }; for PhoneBookSettings it reads { "ResolvingLength": 9,
            // "ResolvingType":"PartialMatch" }.
            var patch = await client.PatchAsync($"/xapi/v1/{singleton}", Json($$"""{ "{{field}}": {{value}}{{(with == null ? "" : ", " + with)}} }"""));
            Assert.True(patch.IsSuccessStatusCode, $"{(int)patch.StatusCode} {await patch.Content.ReadAsStringAsync()}");
            var after = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/{singleton}")).RootElement;
            // Raw JSON text is compared, so the value must come back in the form sent: "FR" stays
            // quoted, 27 stays bare, and arrays keep their order and spacing.
            Assert.Equal(value, after.GetProperty(field).GetRawText());
            // Each extra field must read back as sent. The loop after this one checks that every
            // remaining field is unchanged, leaving out names that start with @ and UsedSpace.
            foreach (var p in others.EnumerateObject())
                Assert.Equal(p.Value.GetRawText(), after.GetProperty(p.Name).GetRawText());
            // Only the supplied fields changed.
            foreach (var p in before.EnumerateObject().Where(p => p.Name != field && !others.TryGetProperty(p.Name, out _) && !p.Name.StartsWith('@') && p.Name != "UsedSpace"))
                Assert.Equal(p.Value.GetRawText(), after.GetProperty(p.Name).GetRawText());

            // The LIKE pattern needs the field name and, somewhere after it, the raw value in
            // new_data; for example %AutoCloseDays%27%.
            await Audited(start, $"%{field}%{value}%");

            // A null refused value skips this block, as for the LoggingSettings row.
            if (refused != null)
            {
                // The refused value is sent alone, to refusedField when one is given and otherwise
                // to the checked field. For example, OfficeHours sends "999" to TimeZoneId.
                var bad = await client.PatchAsync($"/xapi/v1/{singleton}", Json($$"""{ "{{refusedField ?? field}}": {{refused}} }"""));
                Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
                var unchanged = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/{singleton}")).RootElement;
                // A 400 alone is not enough: the field, read again, must still hold what the
                // successful patch wrote.
                Assert.Equal(after.GetProperty(refusedField ?? field).GetRawText(), unchanged.GetProperty(refusedField ?? field).GetRawText());
            }
        }
        finally
        {
            // Runs even after a failed assertion, and removes only the codecs created above.
            foreach (var codec in codecs) codec.Delete();
        }
    }

    /// <summary>
    /// The Berlin zone's Id is looked up in the definitions, so the test does not depend on how the
    /// ids are numbered.
    /// </summary>
    [Fact]
    public async Task Office_hours_take_a_time_zone_the_definitions_offer_and_store_it_with_its_offset()
    {
        using var kept = new ParametersKept();
        var start = await AuditStart();
        using var client = XapiHost.Client();
        var zones = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/Defs/TimeZones")).RootElement.GetProperty("value");
        // Single throws when no entry, or more than one, has that IANA name.
        var berlin = zones.EnumerateArray().Single(z => z.GetProperty("IanaName").GetString() == "Europe/Berlin").GetProperty("Id").GetString();

        // The OS program that sets the machine's zone is a stand-in that changes nothing.
        var patch = await client.PatchAsync("/xapi/v1/OfficeHours", Json($$"""{ "TimeZoneId": "{{berlin}}" }"""));
        Assert.True(patch.IsSuccessStatusCode, $"{(int)patch.StatusCode} {await patch.Content.ReadAsStringAsync()}");
        var after = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/OfficeHours")).RootElement;
        Assert.Equal(berlin, after.GetProperty("TimeZoneId").GetString());
        // The patch stores both the chosen id and an offset text as global parameters; for
        // Europe/Berlin the expected offset is 1:00. Comparing a tuple shows both values in one
        // failure message.
        Assert.Equal((berlin, "1:00"), (XapiHost.Ps.GetParameterValue("TIMEZONE_GLOBAL_ID"), XapiHost.Ps.GetParameterValue("TIMEZONE_GLOBAL_ZONE")));
        await Audited(start, $"%TimeZoneId%{berlin}%");
    }

    /// <summary>
    /// Two enabled fields are set first. A patch holding only RemoveCommaDelimiters then has to
    /// leave that field list as it was.
    /// </summary>
    [Fact]
    public async Task CDR_fields_are_read_back_after_a_patch_that_changes_only_the_delimiter_choice()
    {
        using var kept = new ParametersKept();
        using var client = XapiHost.Client();
        var set = await client.PatchAsync("/xapi/v1/CDRSettings", Json("""{ "RemoveCommaDelimiters": false, "EnabledFields": [{ "Name": "callid", "Length": 10 }, { "Name": "from-no", "Length": 0 }] }"""));
        Assert.True(set.IsSuccessStatusCode, $"{(int)set.StatusCode} {await set.Content.ReadAsStringAsync()}");

        var patch = await client.PatchAsync("/xapi/v1/CDRSettings", Json("""{ "RemoveCommaDelimiters": true }"""));
        Assert.True(patch.IsSuccessStatusCode, $"{(int)patch.StatusCode} {await patch.Content.ReadAsStringAsync()}");
        var read = await client.GetAsync("/xapi/v1/CDRSettings");
        var body = await read.Content.ReadAsStringAsync();
        Assert.True(read.StatusCode == HttpStatusCode.OK, body);
        var fields = JsonDocument.Parse(body).RootElement.GetProperty("EnabledFields").EnumerateArray()
            .Select(f => (f.GetProperty("Name").GetString(), f.GetProperty("Length").GetInt32()));
        // Both the order and the lengths count, including the zero length on from-no.
        Assert.Equal([("callid", 10), ("from-no", 0)], fields);
    }

    /// <summary>The audit log's last row id, taken before a change.</summary>
    internal static async Task<long> AuditStart()
    {
        // coalesce turns the max of an empty table (NULL) into 0, so every row then counts as
        // written after start.
        await using var max = XapiHost.Services.GetRequiredService<NpgsqlDataSource>().CreateCommand("SELECT coalesce(max(id), 0) FROM audit_log");
        return Convert.ToInt64(await max.ExecuteScalarAsync());
    }

    /// <summary>Asserts that a row after start holds new data like the pattern (audits are written in the background), and removes it.</summary>
    internal static async Task Audited(long start, string newData)
    {
        var db = XapiHost.Services.GetRequiredService<NpgsqlDataSource>();
        await using var audited = db.CreateCommand("SELECT count(*) FROM audit_log WHERE id > @start AND new_data LIKE @data");
        audited.Parameters.AddWithValue("start", start);
        audited.Parameters.AddWithValue("data", newData);
        // Polls up to 100 times, 100 ms apart (about ten seconds), because audits are written in
        // the background; it stops as soon as a row matches.
        for (var i = 0; i < 100 && Convert.ToInt64(await audited.ExecuteScalarAsync()) == 0; i++) await Task.Delay(100);
        // Queried once more, so a row that arrived during the last delay still passes.
        Assert.True(Convert.ToInt64(await audited.ExecuteScalarAsync()) != 0, $"no audit row like {newData}");
        // Deletes only the matching rows written after start, and leaves every other audit row in
        // place.
        await using var clean = db.CreateCommand("DELETE FROM audit_log WHERE id > @start AND new_data LIKE @data");
        clean.Parameters.AddWithValue("start", start);
        clean.Parameters.AddWithValue("data", newData);
        await clean.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Edition_gated_fields_are_refused_without_a_professional_licence()
    {
        using var kept = new ParametersKept();
        var ps = XapiHost.Ps;
        using var client = XapiHost.Client();

        // The mail server type of the phone system's own relay stays.
        ps.SetParameter("MAIL_SERVER_TYPE", "BRIVOLIA");
        // The mail server type is set to a fixed non-custom value first. The patch to Custom must
        // then fail with FORBIDDEN_CHANGE and leave the parameter unchanged.
        var mail = await client.PatchAsync("/xapi/v1/NotificationSettings", Json("""{ "MailServerType": "Custom" }"""));
        Assert.Equal(HttpStatusCode.BadRequest, mail.StatusCode);
        Assert.Contains("WARNINGS.XAPI.FORBIDDEN_CHANGE", await mail.Content.ReadAsStringAsync());
        Assert.Equal("BRIVOLIA", ps.GetParameterValue("MAIL_SERVER_TYPE"));

        // Voicemail transcription stays off, with its language.
        var transcription = await client.PatchAsync("/xapi/v1/VoicemailSettings", Json("""{ "TranscribeEngine": "Google", "TranscribeLanguage": "en-627" }"""));
        // This patch succeeds. The gated fields are dropped rather than refused, so the engine
        // reads back as None and the language differs from the one sent.
        Assert.True(transcription.IsSuccessStatusCode, await transcription.Content.ReadAsStringAsync());
        var voicemail = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/VoicemailSettings")).RootElement;
        Assert.Equal("None", voicemail.GetProperty("TranscribeEngine").GetString());
        Assert.NotEqual("en-627", voicemail.GetProperty("TranscribeLanguage").GetString());

        // The park code moves its DN; the hot-desking code sent with it is not written; a code in use is refused.
        var made = new List<SOLLAVEX.Configuration.DN>();
        // The park and unpark codes fall back to *0 and *1 when unset. A DN is created for each
        // code that has none, so the park patch has a DN to move, and made records each one for
        // removal.
        foreach (var code in new[] { ps.GetParameterValue("PARK") ?? "*0", ps.GetParameterValue("UNPARK") ?? "*1" })
            if (ps.GetDNByNumber(code) == null)
            {
                var dn = ps.GetTenant().CreateParkExtension(code);
                dn.Save();
                made.Add(dn);
            }
        // Uses the same fallback, so it finds either the DN made above or one that already
        // existed.
        var park = ps.GetDNByNumber(ps.GetParameterValue("PARK") ?? "*0");
        var parkBefore = park.Number;
        try
        {
            var start = await AuditStart();
            var patch = await client.PatchAsync("/xapi/v1/DialCodeSettings", Json("""{ "DialCodePark": "*627", "DialCodeHotdesking": "*628" }"""));
            // Exactly 204 is expected; the hot-desking code in the same body does not make the
            // request fail.
            Assert.True(patch.StatusCode == HttpStatusCode.NoContent, await patch.Content.ReadAsStringAsync());
            await Audited(start, "%DialCodePark%*627%");
            Assert.Equal("*627", ps.GetParameterValue("PARK"));
            // Reloaded by ID, because the park code's number changed after the DN was loaded.
            Assert.Equal("*627", ps.GetByID<SOLLAVEX.Configuration.DN>(park.ID).Number);
            Assert.NotEqual("*628", JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/DialCodeSettings")).RootElement.GetProperty("DialCodeHotdesking").GetString());

            // *627 now belongs to the park code, so using it for unpark is refused as already in
            // use.
            var used = await client.PatchAsync("/xapi/v1/DialCodeSettings", Json("""{ "DialCodeUnpark": "*627" }"""));
            Assert.Equal(HttpStatusCode.BadRequest, used.StatusCode);
            Assert.Contains("WARNINGS.XAPI.ALREADY_IN_USE", await used.Content.ReadAsStringAsync());
        }
        finally
        {
            // ?. covers a DN that is already gone.
            foreach (var dn in made) ps.GetByID<SOLLAVEX.Configuration.DN>(dn.ID)?.Delete();
            // A park DN made here was deleted above; one that already existed is renumbered back
            // to the number it had before.
            if (made.All(d => d.ID != park.ID))
            {
                park = ps.GetByID<SOLLAVEX.Configuration.DN>(park.ID);
                park.Number = parkBefore;
                park.Save();
            }
        }
    }
}
