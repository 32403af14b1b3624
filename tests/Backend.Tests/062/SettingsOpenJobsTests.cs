using System.Net;
using System.Text;
using System.Text.Json;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area D: the settings singletons read, patched and refused, through the test host.</summary>
[Collection(XapiCollection.Name)]
public class SettingsOpenJobsTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>Keeps the named parameters' values and puts them back (removing those that had none).</summary>
    sealed class Kept(params string[] names) : IDisposable
    {
        readonly Dictionary<string, string> before = names.ToDictionary(n => n, n => XapiHost.Ps.GetParameterValue(n));

        public void Dispose()
        {
            foreach (var (name, value) in before)
                if (value is null) XapiHost.Ps.DeleteParameter(name);
                else XapiHost.Ps.SetParameter(name, value);
        }
    }

    [Theory]
    [InlineData("AntiHackingSettings")]
    [InlineData("ConsoleRestrictions")]
    [InlineData("NetworkSettings")]
    [InlineData("SecureSipSettings")]
    [InlineData("CallParkingSettings")]
    [InlineData("CallTypesSettings")]
    [InlineData("CodecsSettings")]
    [InlineData("DialCodeSettings")]
    [InlineData("GeneralSettingsForPbx")]
    [InlineData("OfficeHours")]
    [InlineData("MusicOnHoldSettings")]
    [InlineData("ConferenceSettings")]
    [InlineData("NotificationSettings")]
    [InlineData("VoicemailSettings")]
    [InlineData("ChatLogSettings")]
    [InlineData("LoggingSettings")]
    [InlineData("GeneralSettingsForApps")]
    [InlineData("PhoneBookSettings")]
    [InlineData("PhonesSettings")]
    public async Task Each_settings_singleton_is_read_by_an_admin(string singleton)
    {
        using var client = XapiHost.Client();
        var response = await client.GetAsync($"/xapi/v1/{singleton}");
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{singleton}: {(int)response.StatusCode} {body}");
        Assert.StartsWith("{", body);
    }

    [Fact]
    public async Task Hotel_services_are_read_and_their_change_refused_at_the_paid_licence_policy()
    {
        using var client = XapiHost.Client();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/xapi/v1/HotelServices")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PatchAsync("/xapi/v1/HotelServices", Json("{}"))).StatusCode);
    }

    [Fact]
    public async Task Call_parking_slots_follow_the_maximum_and_an_out_of_range_maximum_is_refused()
    {
        using var client = XapiHost.Client();
        static string[] Slots() => [.. XapiHost.Ps.GetAll<ParkExtension>().Select(p => p.Number).Where(n => n.StartsWith("SP")).OrderBy(n => n.Length).ThenBy(n => n)];
        var before = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/CallParkingSettings")).RootElement.GetProperty("MaximumParkedCalls").GetInt32();
        var slotsBefore = Slots();
        try
        {
            var start = await SettingsSingletonsTests.AuditStart();
            var patch = await client.PatchAsync("/xapi/v1/CallParkingSettings", Json("""{ "MaximumParkedCalls": 3 }"""));
            Assert.True(patch.IsSuccessStatusCode, await patch.Content.ReadAsStringAsync());
            await SettingsSingletonsTests.Audited(start, "%MaximumParkedCalls%3%");
            Assert.Equal(["SP0", "SP1", "SP2", "SP3"], Slots());
            Assert.Equal(3, JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/CallParkingSettings")).RootElement.GetProperty("MaximumParkedCalls").GetInt32());

            patch = await client.PatchAsync("/xapi/v1/CallParkingSettings", Json("""{ "MaximumParkedCalls": 1 }"""));
            Assert.True(patch.IsSuccessStatusCode, await patch.Content.ReadAsStringAsync());
            Assert.Equal(["SP0", "SP1"], Slots());

            Assert.Equal(HttpStatusCode.BadRequest, (await client.PatchAsync("/xapi/v1/CallParkingSettings", Json("""{ "MaximumParkedCalls": 1000 }"""))).StatusCode);
            Assert.Equal(["SP0", "SP1"], Slots());
        }
        finally
        {
            if (slotsBefore.Length == 0)
                foreach (var p in XapiHost.Ps.GetAll<ParkExtension>().Where(p => p.Number.StartsWith("SP")).ToArray()) p.Delete();
            else
                await client.PatchAsync("/xapi/v1/CallParkingSettings", Json($$"""{ "MaximumParkedCalls": {{before}} }"""));
        }
    }

    [Fact]
    public async Task The_console_whitelist_is_saved_with_the_callers_address_shown_and_a_bad_mask_refused()
    {
        using var client = XapiHost.Client();
        var before = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/ConsoleRestrictions")).RootElement;
        var restricted = before.GetProperty("AccessRestricted").GetBoolean();
        var whitelist = before.GetProperty("IpWhitelist").GetRawText();
        try
        {
            var start = await SettingsSingletonsTests.AuditStart();
            var patch = await client.PatchAsync("/xapi/v1/ConsoleRestrictions", Json("""{ "AccessRestricted": false, "IpWhitelist": [ "10.62.6.0/24" ] }"""));
            Assert.True(patch.IsSuccessStatusCode, await patch.Content.ReadAsStringAsync());
            await SettingsSingletonsTests.Audited(start, "%IpWhitelist%10.62.6.0/24%");
            var read = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/ConsoleRestrictions")).RootElement;
            Assert.Equal(["10.62.6.0/24"], read.GetProperty("IpWhitelist").EnumerateArray().Select(e => e.GetString()));
            Assert.False(string.IsNullOrEmpty(read.GetProperty("MyIpAddress").GetString()));

            var refused = await client.PatchAsync("/xapi/v1/ConsoleRestrictions", Json("""{ "IpWhitelist": [ "10.62.6.0/99" ] }"""));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal(["10.62.6.0/24"], JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/ConsoleRestrictions")).RootElement.GetProperty("IpWhitelist").EnumerateArray().Select(e => e.GetString()));
        }
        finally
        {
            await client.PatchAsync("/xapi/v1/ConsoleRestrictions", Json($$"""{ "AccessRestricted": {{restricted.ToString().ToLowerInvariant()}}, "IpWhitelist": {{whitelist}} }"""));
        }
    }

    [Fact]
    public async Task A_test_mail_is_sent_to_the_given_SMTP_server_and_one_without_recipients_reported()
    {
        using var sink = new Part021.SmtpSink();
        using var client = XapiHost.Client();
        var missing = await client.PostAsync("/xapi/v1/NotificationSettings/Pbx.TestEmail", Json(
            $$"""{ "settings": { "MailServerType": "Custom", "MailServer": "127.0.0.1:{{sink.Port}}", "MailAddress": "pbx626@test.local" } }"""));
        var missingBody = await missing.Content.ReadAsStringAsync();
        Assert.True(missing.StatusCode == HttpStatusCode.OK, missingBody);
        Assert.Contains("EmailAddresses: WARNINGS.XAPI.REQUIRED", missingBody);

        var sent = await client.PostAsync("/xapi/v1/NotificationSettings/Pbx.TestEmail", Json(
            $$"""{ "settings": { "MailServerType": "Custom", "MailServer": "127.0.0.1:{{sink.Port}}", "MailSslEnabled": false, "MailAddress": "pbx626@test.local", "EmailAddresses": "a626@test.local" } }"""));
        var body = await sent.Content.ReadAsStringAsync();
        Assert.True(sent.StatusCode == HttpStatusCode.OK, body);
        Assert.True(JsonDocument.Parse(body).RootElement.GetProperty("Success").GetBoolean(), body);
        var mail = await sink.Received.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("a626@test.local", mail);
        Assert.Contains("pbx626@test.local", mail);
    }

    [Fact]
    public async Task A_mail_template_is_customised_audited_and_set_to_its_default_and_one_without_a_body_refused()
    {
        using var client = XapiHost.Client();
        var list = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/EmailTemplate")).RootElement.GetProperty("value");
        var key = list.EnumerateArray().First().GetProperty("TemplatePath").GetString();
        var defaultName = _BRIVOLIA.Mail.MailTemplateFuncs.GetDefaultTemplatePath(key);
        var customName = _BRIVOLIA.Mail.MailTemplateFuncs.GetCustomTemplatePath(key);
        using var kept = new Kept(defaultName, customName);
        XapiHost.Ps.SetParameter(defaultName, "<template lang=\"en\"><from_display_name>PBX</from_display_name><subject>Default 626</subject><body>Default body</body></template>");
        XapiHost.Ps.DeleteParameter(customName);

        var start = await SettingsSingletonsTests.AuditStart();
        var patch = await client.PatchAsync($"/xapi/v1/EmailTemplate('{key}')", Json("""{ "Subject": "Custom 626" }"""));
        Assert.True(patch.IsSuccessStatusCode, $"{(int)patch.StatusCode} {await patch.Content.ReadAsStringAsync()}");
        Assert.Contains("Custom 626", XapiHost.Ps.GetParameterValue(customName));
        await SettingsSingletonsTests.Audited(start, "%Subject%Custom 626%");
        // A template without a body is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PatchAsync($"/xapi/v1/EmailTemplate('{key}')", Json("""{ "Body": "" }"""))).StatusCode);
        Assert.Contains("Custom 626", XapiHost.Ps.GetParameterValue(customName));
        var read = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/EmailTemplate('{key}')")).RootElement;
        Assert.Equal("Custom 626", read.GetProperty("Subject").GetString());
        Assert.False(read.GetProperty("IsDefault").GetBoolean());

        var reset = await client.PostAsync($"/xapi/v1/EmailTemplate('{key}')/Pbx.SetDefault", Json("{}"));
        Assert.True(reset.IsSuccessStatusCode, await reset.Content.ReadAsStringAsync());
        Assert.Null(XapiHost.Ps.GetParameterValue(customName));
        Assert.Equal("Default 626", JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/EmailTemplate('{key}')")).RootElement.GetProperty("Subject").GetString());
    }
}
