using System.Net;
using System.Text.Json;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

[Collection(Part067.ManagementConsoleCollection.Name)]
public class SystemStatusTests
{
    [Fact]
    public async Task System_status_shows_the_refused_licence_the_stopped_services_and_the_extensions()
    {
        var tenant = XapiHost.Ps.GetTenant();
        var ext = tenant.CreateExtension("62901");
        ext.FirstName = "Status";
        ext.Save();
        try
        {
            using var client = XapiHost.Client();
            var response = await client.GetAsync("/xapi/v1/SystemStatus");
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            var status = JsonDocument.Parse(body).RootElement;
            // No licence is stored and the licence server refuses: the licence is shown as not active.
            Assert.False(status.GetProperty("LicenseActive").GetBoolean());
            // The services the stand-in knows are installed but not started.
            Assert.True(status.GetProperty("HasNotRunningServices").GetBoolean());
            Assert.True(status.GetProperty("ExtensionsTotal").GetInt32() >= 1, body);
        }
        finally
        {
            XapiHost.Ps.GetByID<Extension>(ext.ID)?.Delete();
        }
    }

    [Fact]
    public async Task The_database_information_counts_the_calls_and_todays_outbound_calls()
    {
        using var client = XapiHost.Client();
        async Task<JsonElement> Read()
        {
            var response = await client.GetAsync("/xapi/v1/SystemStatus/Pbx.SystemDatabaseInformation()");
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JsonDocument.Parse(body).RootElement;
        }
        var before = await Read();
        // A call of today that went out, and one of today that only came in.
        var outbound = await SystemAreaATests.Count("INSERT INTO cl_calls (start_time, end_time, is_answered) VALUES (now(), now(), true) RETURNING id");
        var inbound = await SystemAreaATests.Count("INSERT INTO cl_calls (start_time, end_time, is_answered) VALUES (now(), now(), true) RETURNING id");
        await SystemAreaATests.Sql("INSERT INTO cl_participants (call_id, is_inbound) VALUES ($1, false), ($2, true)", (int)outbound, (int)inbound);
        try
        {
            var after = await Read();
            Assert.True(after.GetProperty("CallHistoryCount").GetInt64() >= before.GetProperty("CallHistoryCount").GetInt64() + 2, after.ToString());
            Assert.Equal(before.GetProperty("TodayOutboundCallsCount").GetInt64() + 1, after.GetProperty("TodayOutboundCallsCount").GetInt64());
        }
        finally
        {
            await SystemAreaATests.Sql("DELETE FROM cl_participants WHERE call_id = ANY($1)", new[] { (int)outbound, (int)inbound });
            await SystemAreaATests.Sql("DELETE FROM cl_calls WHERE id = ANY($1)", new[] { (int)outbound, (int)inbound });
        }
    }

    [Fact]
    public async Task System_status_is_refused_to_a_user_who_is_not_an_admin()
    {
        using var client = XapiHost.Client("100", "users");
        var response = await client.GetAsync("/xapi/v1/SystemStatus");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task A_help_request_is_refused_without_the_support_module()
    {
        using var client = XapiHost.Client();
        var response = await client.PostAsync("/xapi/v1/SystemStatus/Pbx.RequestHelp", new StringContent(
            """{ "description": { "IssueDescription": "phones do not register", "ReplyEmail": "admin@example.com", "Name": "Admin", "GrantPeriodDays": 3 } }""",
            System.Text.Encoding.UTF8, "application/json"));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.BadRequest, body);
        Assert.Contains("SupportEmail", body);
    }
}
