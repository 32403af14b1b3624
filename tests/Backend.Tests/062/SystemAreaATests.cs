using System.Net;
using System.Text;
using System.Text.Json;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area A jobs (system and operations) over /xapi/v1, signed in through the host's sign-in.</summary>
[Collection(XapiCollection.Name)]
public class SystemAreaATests
{
    static async Task<(HttpStatusCode Status, string Body)> Send(HttpClient client, HttpMethod method, string path, string json = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Parameters_are_read_by_name_and_hidden_names_are_refused()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Parameters/Pbx.GetParameterByName(name='VERSION')");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.Equal(XapiHost.Ps.GetParameterValue("VERSION"), JsonDocument.Parse(body).RootElement.GetProperty("Value").GetString());
        // The extension number length is set but a hidden name: a signed-in admin does not get it.
        Assert.NotNull(XapiHost.Ps.GetParameterValue("ENL"));
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Parameters/Pbx.GetParameterByName(name='ENL')");
        Assert.True(status == HttpStatusCode.NotFound, body);
    }

    [Fact]
    public async Task Licence_refresh_key_replace_and_partner_calls_are_refused_by_the_licence_servers()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/LicenseStatus");
        Assert.True(status == HttpStatusCode.OK, body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/LicenseStatus/Pbx.RefreshLicenseStatus");
        Assert.True(status == HttpStatusCode.InternalServerError, body);
        // The partner lookup reaches the refusing stand-in, which answers 403: the generic reseller error.
        var asked = XapiHost.Erp.Requests.Count;
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/LicenseStatus/Pbx.PartnerInfo(resellerId='1234')");
        Assert.True(status == HttpStatusCode.InternalServerError, body);
        Assert.Contains("license_error.ResellerOtherError", body);
        Assert.Contains("GET /api/key/ResellerInfo?resellerId=1234", XapiHost.Erp.Requests.Skip(asked));
        // A partner id that is not a number is refused before any call.
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/LicenseStatus/Pbx.PartnerInfo(resellerId='12a')");
        Assert.True(status == HttpStatusCode.BadRequest, body);
        Assert.Contains("WARNINGS.XAPI.INVALID", body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/LicenseStatus/Pbx.UnlinkPartner");
        Assert.True(status == HttpStatusCode.InternalServerError, body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/LicenseStatus/Pbx.ReplaceLicenseKey", """{ "licenseKey": "ABCD-EFGH-IJKL-MNOP" }""");
        Assert.True(status is HttpStatusCode.InternalServerError or HttpStatusCode.BadRequest, body);
        Assert.Null(XapiHost.Ps.GetParameterValue("PBX_LICKEY") is { Length: > 0 } key && key.Contains("ABCD") ? key : null);
    }

    [Fact]
    public async Task Services_are_listed_and_started_and_stopped_through_the_service_manager()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Services");
        Assert.True(status == HttpStatusCode.OK, body);
        var nginx = JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray().Single(s => s.GetProperty("Name").GetString() == "nginx");
        // The web server the console runs behind is not offered for start and stop.
        Assert.False(nginx.GetProperty("StartStopEnabled").GetBoolean());

        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Services/Pbx.Start", """{ "options": { "ServiceNames": ["postgresql"] } }""");
        Assert.True(status == HttpStatusCode.NoContent, body);
        var active = Path.Combine(XapiHost.SystemctlState, "postgresql.active");
        await Until(() => File.Exists(active));
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Services/Pbx.Stop", """{ "options": { "ServiceNames": ["postgresql"] } }""");
        Assert.True(status == HttpStatusCode.NoContent, body);
        await Until(() => !File.Exists(active));
    }

    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task Active_calls_are_listed_and_a_dropped_call_leaves_the_list()
    {
        var callId = Random.Shared.Next(62_000_000, 62_999_999);
        var leg = new ActiveConnection { CallID = callId, InternalParty = XapiHost.Ps.GetDNByNumber(XapiHost.Owner), ExternalParty = "+15550162", Status = ConnectionStatus.Connected };
        leg.Save();
        try
        {
            using var client = XapiHost.Client();
            string body = null;
            await Until(() => (body = Send(client, HttpMethod.Get, "/xapi/v1/ActiveCalls").Result.Body).Contains($"\"Id\":{callId}"));
            var (status, dropBody) = await Send(client, HttpMethod.Post, $"/xapi/v1/ActiveCalls({callId})/Pbx.DropCall");
            Assert.True(status == HttpStatusCode.NoContent, dropBody);
            Assert.Empty(XapiHost.Ps.GetCallParticipants(callId));
            await Until(() => !Send(client, HttpMethod.Get, "/xapi/v1/ActiveCalls").Result.Body.Contains($"\"Id\":{callId}"));
        }
        finally
        {
            XapiHost.Ps.GetByID<ActiveConnection>(leg.ID)?.Delete();
        }
    }

    [Fact]
    public async Task Definitions_tell_a_system_owner_exists_and_the_routes_to_a_number()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Defs/Pbx.HasSystemOwner()");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.True(JsonDocument.Parse(body).RootElement.GetProperty("value").GetBoolean());
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Defs?$select=Id");
        Assert.True(status == HttpStatusCode.OK, body);
        // A number that is no DN gets no routes entry.
        var owner = XapiHost.Ps.GetDNByNumber(XapiHost.Owner).ID;
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Defs/Pbx.GetRoutes", $$"""{ "ids": [{{owner}}, -5] }""");
        Assert.True(status == HttpStatusCode.OK, body);
        var routes = JsonDocument.Parse(body).RootElement.GetProperty("value");
        Assert.Equal(owner, routes.EnumerateArray().Single().GetProperty("Id").GetInt32());
    }

    [Fact]
    public async Task Countries_and_network_interfaces_are_listed()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Countries?$filter=ErpCode eq 'US'");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.NotEmpty(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray());
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/NetworkInterfaces");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.NotEmpty(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray());
        // Without a sign-in the interfaces are not listed.
        using var anonymous = XapiHost.Client();
        anonymous.DefaultRequestHeaders.Remove("X-Test-User");
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(anonymous, HttpMethod.Get, "/xapi/v1/NetworkInterfaces")).Status);
    }

    [Fact]
    public async Task Tenant_properties_are_created_changed_and_removed()
    {
        var name = "XAPI_TEST_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/TenantProperties", $$"""{ "Name": "{{name}}", "Value": "one", "Description": "test" }""");
        Assert.True(status == HttpStatusCode.Created, body);
        Assert.Equal("one", XapiHost.Ps.GetTenant().GetPropertyValue(name));
        (status, body) = await Send(client, HttpMethod.Patch, $"/xapi/v1/TenantProperties('{name}')", """{ "Value": "two" }""");
        Assert.True(status is HttpStatusCode.OK or HttpStatusCode.NoContent, body);
        Assert.Equal("two", XapiHost.Ps.GetTenant().GetPropertyValue(name));
        (status, body) = await Send(client, HttpMethod.Delete, $"/xapi/v1/TenantProperties('{name}')");
        Assert.True(status == HttpStatusCode.NoContent, body);
        Assert.Null(XapiHost.Ps.GetTenant().GetPropertyValue(name));
        (status, _) = await Send(client, HttpMethod.Delete, $"/xapi/v1/TenantProperties('{name}')");
        Assert.Equal(HttpStatusCode.NotFound, status);
    }
}
