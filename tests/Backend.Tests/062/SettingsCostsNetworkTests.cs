using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ExtensionUtils;
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area D: call costs, network settings and the conference settings' API key and logo, through the
/// test host. Values of their own start 627; the parameters touched are put back.
/// </summary>
[Collection(XapiCollection.Name)]
public class SettingsCostsNetworkTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    static async Task<JsonElement> Ok(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 || !body.StartsWith('{') ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    static MultipartFormDataContent File(string field, string name, byte[] bytes, string type)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(type);
        return new MultipartFormDataContent { { file, field, name } };
    }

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

    [Fact]
    public async Task Call_costs_are_imported_from_XML_listed_and_exported_and_a_malformed_file_is_refused()
    {
        using var client = XapiHost.Client();
        const string xml = """
            <TenantProperties><TenantProperty><name>BILL_9627</name><description/><type>UserSettings</type><value n="Land 627" p="627" r="0.25"/></TenantProperty></TenantProperties>
            """;
        try
        {
            await Ok(await client.PostAsync("/xapi/v1/CallCostSettings/Import", File("file", "costs.xml", Encoding.UTF8.GetBytes(xml), "application/xml")), HttpStatusCode.NoContent);
            var cost = Assert.Single((await Ok(await client.GetAsync("/xapi/v1/CallCostSettings"))).GetProperty("value").EnumerateArray(), c => c.GetProperty("Id").GetInt32() == 9627);
            Assert.Equal("Land 627", cost.GetProperty("CountryName").GetString());
            Assert.Equal("627", cost.GetProperty("Prefix").GetString());
            Assert.Equal(0.25, cost.GetProperty("Rate").GetDouble(), 3);

            var export = await client.GetAsync("/xapi/v1/CallCostSettings/Pbx.ExportCallCosts()");
            var exported = await export.Content.ReadAsStringAsync();
            Assert.True(export.StatusCode == HttpStatusCode.OK, exported);
            Assert.Contains("<name>BILL_9627</name>", exported);
            Assert.Contains("n=\"Land 627\"", exported);

            var refused = await client.PostAsync("/xapi/v1/CallCostSettings/Import", File("file", "costs.xml", Encoding.UTF8.GetBytes("<TenantProperties><BILL"), "application/xml"));
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("Import failed", await refused.Content.ReadAsStringAsync());
        }
        finally
        {
            XapiHost.Ps.GetTenant().DeleteProperty("BILL_9627");
        }
    }

    [Fact]
    public async Task Network_settings_keep_a_static_address_only_without_STUN_list_the_interfaces_and_refuse_a_bad_address()
    {
        using var kept = new Kept(ParameterDefinitions.StunDisabled.Name, ParameterDefinitions.DefaultConfiguredPublicIP.Name, ParameterDefinitions.StunServer.Name);
        using var client = XapiHost.Client();
        var stunHost = (await Ok(await client.GetAsync("/xapi/v1/NetworkSettings"))).GetProperty("StunPrimaryHost").GetString();

        var start = await SettingsSingletonsTests.AuditStart();
        await Ok(await client.PatchAsync("/xapi/v1/NetworkSettings", Json(
            """{ "StunDisabled": true, "PublicStaticIP": "203.0.113.27", "StunPrimaryHost": "stun627.test" }""")), HttpStatusCode.NoContent);
        await SettingsSingletonsTests.Audited(start, "%PublicStaticIP%203.0.113.27%");
        var read = await Ok(await client.GetAsync("/xapi/v1/NetworkSettings"));
        Assert.True(read.GetProperty("StunDisabled").GetBoolean());
        Assert.Equal("203.0.113.27", read.GetProperty("PublicStaticIP").GetString());
        Assert.Equal(stunHost, read.GetProperty("StunPrimaryHost").GetString());

        var refused = await client.PatchAsync("/xapi/v1/NetworkSettings", Json("""{ "PublicStaticIP": "203.0.113.627" }"""));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("203.0.113.27", XapiHost.Ps.GetParameterValue(ParameterDefinitions.DefaultConfiguredPublicIP.Name));

        var ifaces = await Ok(await client.GetAsync("/xapi/v1/NetworkSettings/Pbx.GetIfaces()"));
        Assert.Equal(JsonValueKind.Array, ifaces.GetProperty("value").ValueKind);
    }

    [Fact]
    public async Task A_web_meeting_API_key_is_made_with_only_its_hash_stored_and_deleted()
    {
        using var kept = new Kept(ParameterDefinitions.WebMeetingApiKey.Name);
        using var client = XapiHost.Client();
        var key = (await Ok(await client.GetAsync("/xapi/v1/ConferenceSettings/Pbx.GenerateApiKey()"))).GetProperty("value").GetString();
        Assert.Equal(64, key.Length);
        var stored = XapiHost.Ps.GetParameterValue(ParameterDefinitions.WebMeetingApiKey.Name);
        Assert.Equal(SecurityUtils.GetBasicAPIKeyHash(key), stored);
        Assert.NotEqual(key, stored);

        await Ok(await client.PostAsync("/xapi/v1/ConferenceSettings/Pbx.DeleteApiKey", Json("{}")), HttpStatusCode.NoContent);
        Assert.True(string.IsNullOrEmpty(XapiHost.Ps.GetParameterValue(ParameterDefinitions.WebMeetingApiKey.Name)));
    }

    static byte[] Png(int width, int height) =>
    [
        137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
        0, 0, (byte)(width >> 8), (byte)width, 0, 0, (byte)(height >> 8), (byte)height, 8, 6, 0, 0, 0, 0, 0, 0, 0,
    ];

    [Fact]
    public async Task A_conference_logo_is_uploaded_and_shown_and_one_too_large_or_not_an_image_refused()
    {
        using var kept = new Kept(ParameterDefinitions.ConferenceLogo.Name);
        using var client = XapiHost.Client();
        var uploaded = await Ok(await client.PostAsync("/xapi/v1/ConferenceSettings/Logo/Upload", File("fileInput", "logo627.png", Png(64, 64), "image/png")));
        Assert.Equal("logo627.png", uploaded.GetProperty("Name").GetString());
        var path = XapiHost.Ps.GetParameterValue(ParameterDefinitions.ConferenceLogo.Name);
        try
        {
            Assert.True(System.IO.File.Exists(path), path);
            Assert.Equal("logo627.png", (await Ok(await client.GetAsync("/xapi/v1/ConferenceSettings"))).GetProperty("LogoPath").GetString());

            var large = await client.PostAsync("/xapi/v1/ConferenceSettings/Logo/Upload", File("fileInput", "big627.png", Png(500, 64), "image/png"));
            Assert.Equal(HttpStatusCode.BadRequest, large.StatusCode);
            Assert.Contains("WARNINGS.XAPI.FILE_IS_TOO_LARGE", await large.Content.ReadAsStringAsync());
            var text = await client.PostAsync("/xapi/v1/ConferenceSettings/Logo/Upload", File("fileInput", "text627.png", Encoding.UTF8.GetBytes("not an image"), "image/png"));
            Assert.Equal(HttpStatusCode.BadRequest, text.StatusCode);
            Assert.Contains("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT", await text.Content.ReadAsStringAsync());
            Assert.Equal(path, XapiHost.Ps.GetParameterValue(ParameterDefinitions.ConferenceLogo.Name));

            await Ok(await client.PatchAsync("/xapi/v1/ConferenceSettings", Json("""{ "LogoPath": "" }""")), HttpStatusCode.NoContent);
            Assert.Equal("", (await Ok(await client.GetAsync("/xapi/v1/ConferenceSettings"))).GetProperty("LogoPath").GetString());
        }
        finally
        {
            if (path != null) System.IO.File.Delete(path);
        }
    }

    [Fact]
    public async Task The_conference_number_is_the_conference_places_and_a_number_in_use_is_refused()
    {
        var ps = XapiHost.Ps;
        using var kept = new Kept("ENL", ParameterDefinitions.ConfMainNumber.Name);
        var place = ps.GetConferencePlaceExtensions().FirstOrDefault();
        var made = place == null;
        if (made) { place = ps.GetTenant().CreateConferencePlaceExtension("62870"); place.Save(); }
        var before = place.Number;
        var taken = ps.GetTenant().CreateExtension("62872");
        taken.Save();
        // The numbers are of the extension number length.
        ps.SetParameter("ENL", "5");
        using var client = XapiHost.Client();
        try
        {
            Assert.Equal(before, (await Ok(await client.GetAsync("/xapi/v1/ConferenceSettings"))).GetProperty("Extension").GetString());
            var start = await SettingsSingletonsTests.AuditStart();
            await Ok(await client.PatchAsync("/xapi/v1/ConferenceSettings", Json("""{ "Extension": "62871", "ExternalNumbers": "+1 555 0627" }""")), HttpStatusCode.NoContent);
            await SettingsSingletonsTests.Audited(start, "%ExternalNumbers%+1 555 0627%");
            Assert.Equal("62871", ps.GetByID<SOLLAVEX.Configuration.ConferencePlaceExtension>(place.ID).Number);
            Assert.Equal("+1 555 0627", ps.GetParameterValue(ParameterDefinitions.ConfMainNumber.Name));
            var read = await Ok(await client.GetAsync("/xapi/v1/ConferenceSettings"));
            Assert.Equal(("62871", "+1 555 0627"), (read.GetProperty("Extension").GetString(), read.GetProperty("ExternalNumbers").GetString()));

            var refused = await client.PatchAsync("/xapi/v1/ConferenceSettings", Json("""{ "Extension": "62872" }"""));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("WARNINGS.XAPI.ALREADY_IN_USE", await refused.Content.ReadAsStringAsync());
            Assert.Equal("62871", ps.GetByID<SOLLAVEX.Configuration.ConferencePlaceExtension>(place.ID).Number);
        }
        finally
        {
            taken.Delete();
            if (made) place.Delete();
            else { place = ps.GetByID<SOLLAVEX.Configuration.ConferencePlaceExtension>(place.ID); place.Number = before; place.Save(); }
        }
    }

    [Fact]
    public async Task The_on_board_MCU_data_is_read_from_the_bridge_and_a_second_request_refused_while_one_is_in_progress()
    {
        var ps = XapiHost.Ps;
        // the system's bridge is the first line marked as one (another part's test may have made it): its MCU state is set back after
        var existing = ps.GetExternalLines().FirstOrDefault(x => x.IsWebmeetingBridge());
        var gateway = existing == null ? new SOLLAVEX.Configuration.Gateway { Name = "62cd mcu bridge" } : null;
        var line = existing ?? ps.GetTenant().CreateExternalLine(gateway, "62873");
        var before = (Mcus: line.GetPropertyValue(ParameterDefinitions.OnBoardMcus.Name), Request: line.GetPropertyValue(ParameterDefinitions.OnBoardMCURequest.Name));
        line.SetProperty("WEBRTC_ACTIVE_BRIDGE", "1");
        line.SetProperty(ParameterDefinitions.OnBoardMcus.Name, """{ "m627": { "Fqdn": "mcu627.test.local", "Cpu": 27 } }""");
        line.DeleteProperty(ParameterDefinitions.OnBoardMCURequest.Name);
        line.Save();
        using var client = XapiHost.Client();
        try
        {
            var mcus = await Ok(await client.GetAsync("/xapi/v1/ConferenceSettings/Pbx.GetOnboardMcuData()"));
            var mcu = Assert.Single(mcus.GetProperty("value").EnumerateArray());
            Assert.Equal(("mcu627.test.local", 27), (mcu.GetProperty("Fqdn").GetString(), mcu.GetProperty("Cpu").GetInt32()));

            var none = await client.GetAsync("/xapi/v1/ConferenceSettings/Pbx.GetMCURequestStatus()");
            Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
            Assert.Contains("WARNINGS.MCU_REQUEST_NOT_FOUND", await none.Content.ReadAsStringAsync());

            var request = Json("""{ "request": { "Operation": "Create", "McuId": "m627" } }""");
            await Ok(await client.PostAsync("/xapi/v1/ConferenceSettings/Pbx.UpdateMCURequestStatus", request), HttpStatusCode.NoContent);
            var status = await Ok(await client.GetAsync("/xapi/v1/ConferenceSettings/Pbx.GetMCURequestStatus()"));
            // a bridge program on the line (008, once its tests started it in this process) answers in place, keeping the operation and expiry
            Assert.Equal("Create", status.GetProperty("Operation").GetString());
            if (string.IsNullOrEmpty(status.TryGetProperty("State", out var state) ? state.GetString() : null))
                Assert.Equal("m627", status.GetProperty("McuId").GetString());

            var again = await client.PostAsync("/xapi/v1/ConferenceSettings/Pbx.UpdateMCURequestStatus", Json("""{ "request": { "Operation": "Delete", "McuId": "m627" } }"""));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Contains("WARNINGS.MCU_REQUEST_ALREADY_IN_PROGRESS", await again.Content.ReadAsStringAsync());
        }
        finally
        {
            if (existing == null)
            {
                line.Delete();
                gateway.Delete();
            }
            else
            {
                line = ps.GetByID<SOLLAVEX.Configuration.ExternalLine>(line.ID);
                foreach (var (name, value) in new[] { (ParameterDefinitions.OnBoardMcus.Name, before.Mcus), (ParameterDefinitions.OnBoardMCURequest.Name, before.Request) })
                    if (value == null) line.DeleteProperty(name); else line.SetProperty(name, value);
                line.Save();
            }
        }
    }
}
