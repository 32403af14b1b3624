using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area D: emergency notifications, fax server and remote archiving settings, through the test host.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class SettingsRoutingDTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task Emergency_notifications_are_patched_and_an_unknown_extension_to_call_is_not_stored()
    {
        var names = new[] { "EMERGENCY_CALL_TO", "EMERGENCY_PLAY_PROMPT", GenericUtilsNet.ParameterDefinitions.EmergencyExternalEmails.Name };
        var before = names.ToDictionary(n => n, n => XapiHost.Ps.GetParameterValue(n));
        try
        {
            using var client = XapiHost.Client();
            var patch = await client.PatchAsync("/xapi/v1/EmergencyNotificationsSettings", Json(
                """{ "EmergencyPlayPrompt": "62cd.wav", "EmergencyDNPrompt": { "Number": "000" }, "SpecifiedList": "a62cd@example.com" }"""));
            Assert.True(patch.IsSuccessStatusCode, await patch.Content.ReadAsStringAsync());
            var read = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/EmergencyNotificationsSettings")).RootElement;
            Assert.Equal("62cd.wav", read.GetProperty("EmergencyPlayPrompt").GetString());
            Assert.Equal("a62cd@example.com", read.GetProperty("SpecifiedList").GetString());
            Assert.Equal("000", XapiHost.Ps.GetParameterValue("EMERGENCY_CALL_TO"));

            // A number no extension has is not stored: the extension to call stays.
            var unknown = await client.PatchAsync("/xapi/v1/EmergencyNotificationsSettings", Json(
                """{ "EmergencyPlayPrompt": "62cd.wav", "EmergencyDNPrompt": { "Number": "62999" }, "SpecifiedList": "a62cd@example.com" }"""));
            Assert.True(unknown.IsSuccessStatusCode, await unknown.Content.ReadAsStringAsync());
            Assert.Equal("000", XapiHost.Ps.GetParameterValue("EMERGENCY_CALL_TO"));
        }
        finally
        {
            foreach (var (name, value) in before)
                if (value is null) XapiHost.Ps.DeleteParameter(name);
                else XapiHost.Ps.SetParameter(name, value);
        }
    }

    [Fact]
    public async Task Fax_server_settings_are_read_and_their_change_refused_at_the_paid_licence_policy()
    {
        using var client = XapiHost.Client();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/xapi/v1/FaxServerSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PatchAsync("/xapi/v1/FaxServerSettings", Json("""{ "Number": "62888" }"""))).StatusCode);
    }

    [Fact]
    public async Task Remote_archiving_is_read_and_two_kinds_archived_to_one_folder_are_refused()
    {
        using var client = XapiHost.Client();
        var read = await client.GetAsync("/xapi/v1/RemoteArchivingSettings");
        var body = await read.Content.ReadAsStringAsync();
        Assert.True(read.StatusCode == HttpStatusCode.OK, body);
        var before = XapiHost.Ps.GetParameters().Where(p => p.Name.Contains("_REMOTE_")).ToDictionary(p => p.Name, p => p.Value);

        var dir = Directory.CreateTempSubdirectory("62cd-archive").FullName;
        try
        {
            var patch = await client.PatchAsync("/xapi/v1/RemoteArchivingSettings", Json($$"""
                { "Location": { "FileSystemType": "Local", "LocalPath": "{{dir}}" },
                  "Recordings": { "Enabled": true, "Folder": "62cd", "Archiving": true, "ScheduleDays": 1 },
                  "Voicemails": { "Enabled": true, "Folder": "62cd", "Archiving": true, "ScheduleDays": 1 } }
                """));
            var refused = await patch.Content.ReadAsStringAsync();
            Assert.True(patch.StatusCode == HttpStatusCode.BadRequest, refused);
            Assert.Contains("WARNINGS.XAPI.DUPLICATE", refused);
            // Nothing of the refused batch was written.
            Assert.Equal(before, XapiHost.Ps.GetParameters().Where(p => p.Name.Contains("_REMOTE_")).ToDictionary(p => p.Name, p => p.Value));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
