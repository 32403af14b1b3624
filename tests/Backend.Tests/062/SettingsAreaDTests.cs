using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area D: the settings singletons, read and patched through the test host.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class SettingsAreaDTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task CDR_settings_are_read_and_a_patch_writes_only_the_supplied_fields()
    {
        var names = new[] { "CDR_LOGGING_STYLE", "CDR_LOGGING_FILESIZE", "CDR_STRING" };
        var before = names.ToDictionary(n => n, n => XapiHost.Ps.GetParameterValue(n));
        try
        {
            using var client = XapiHost.Client();
            var read = await client.GetAsync("/xapi/v1/CDRSettings");
            var body = await read.Content.ReadAsStringAsync();
            Assert.True(read.StatusCode == HttpStatusCode.OK, body);
            Assert.True(JsonDocument.Parse(body).RootElement.TryGetProperty("LogType", out _), body);

            var patch = await client.PatchAsync("/xapi/v1/CDRSettings", Json("""{ "LogType": "SingleFileForEachCall", "LogSize": 5 }"""));
            var patched = await patch.Content.ReadAsStringAsync();
            Assert.True(patch.IsSuccessStatusCode, patched);
            Assert.Equal("1", XapiHost.Ps.GetParameterValue("CDR_LOGGING_STYLE"));
            Assert.Equal("5", XapiHost.Ps.GetParameterValue("CDR_LOGGING_FILESIZE"));
            // The call-record fields were not supplied: untouched.
            Assert.Equal(before["CDR_STRING"], XapiHost.Ps.GetParameterValue("CDR_STRING"));

            var again = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/CDRSettings")).RootElement;
            Assert.Equal("SingleFileForEachCall", again.GetProperty("LogType").GetString());
            Assert.Equal(5, again.GetProperty("LogSize").GetInt32());
        }
        finally
        {
            foreach (var (name, value) in before)
                if (value is null) XapiHost.Ps.DeleteParameter(name);
                else
                {
                    var p = XapiHost.Ps.GetParameterByName(name);
                    p.Value = value;
                    p.Save();
                }
        }
    }

    [Fact]
    public async Task A_CDR_file_size_out_of_range_is_refused_and_nothing_is_written()
    {
        var sizeBefore = XapiHost.Ps.GetParameterValue("CDR_LOGGING_FILESIZE");
        using var client = XapiHost.Client();
        var patch = await client.PatchAsync("/xapi/v1/CDRSettings", Json("""{ "LogSize": 5000 }"""));
        var body = await patch.Content.ReadAsStringAsync();
        Assert.True(patch.StatusCode == HttpStatusCode.BadRequest, body);
        Assert.Contains("LogSize", body);
        Assert.Equal(sizeBefore, XapiHost.Ps.GetParameterValue("CDR_LOGGING_FILESIZE"));
    }

    [Fact]
    public async Task Settings_are_refused_to_a_user_who_is_not_an_admin()
    {
        using var client = XapiHost.Client("100", "users");
        var response = await client.GetAsync("/xapi/v1/CDRSettings");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task E164_settings_patch_writes_the_supplied_field_in_one_batch()
    {
        var area = GenericUtilsNet.ParameterDefinitions.AreaCode.Name;
        var country = GenericUtilsNet.ParameterDefinitions.CountryCode.Name;
        var areaBefore = XapiHost.Ps.GetParameterValue(area);
        var countryBefore = XapiHost.Ps.GetParameterValue(country);
        try
        {
            using var client = XapiHost.Client();
            var patch = await client.PatchAsync("/xapi/v1/E164Settings", Json("""{ "AreaCode": "629" }"""));
            Assert.True(patch.IsSuccessStatusCode, await patch.Content.ReadAsStringAsync());
            Assert.Equal("629", XapiHost.Ps.GetParameterValue(area));
            Assert.Equal(countryBefore, XapiHost.Ps.GetParameterValue(country));
            var read = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/E164Settings")).RootElement;
            Assert.Equal("629", read.GetProperty("AreaCode").GetString());
        }
        finally
        {
            if (areaBefore is null) XapiHost.Ps.DeleteParameter(area);
            else
            {
                var p = XapiHost.Ps.GetParameterByName(area);
                p.Value = areaBefore;
                p.Save();
            }
        }
    }
}
