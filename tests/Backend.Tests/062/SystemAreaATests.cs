/*
 * Exercises system and operations endpoints of /xapi/v1 end to end, mostly as the signed-in owner
 * from XapiHost.Client and sometimes as another role or with no sign-in. Send returns the status
 * and the body together, so each assertion can print the body when it fails. Until polls a
 * condition for work the server finishes in the background. Tests that seed data use Sql and Count
 * on a data source opened directly. Each such test removes its own rows, files, DNs and parameters
 * in finally, and uses random ids or GUID-based names so that repeated runs do not collide.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using GenericUtilsNet;
using Npgsql;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area A jobs (system and operations) over /xapi/v1, signed in through the host's sign-in.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class SystemAreaATests
{
    /// <summary>
    /// The body is read before the response is disposed, and a null json sends a request with no
    /// content.
    /// </summary>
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
        // VERSION is readable, and the value returned must equal the one in the parameter store.
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Parameters/Pbx.GetParameterByName(name='VERSION')");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.Equal(XapiHost.Ps.GetParameterValue("VERSION"), JsonDocument.Parse(body).RootElement.GetProperty("Value").GetString());
        // The extension number length is set but a hidden name: a signed-in admin does not get it.
        Assert.NotNull(XapiHost.Ps.GetParameterValue("ENL"));
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Parameters/Pbx.GetParameterByName(name='ENL')");
        // The name is set (checked above), so this 404 comes from hiding the name, not from a
        // missing parameter.
        Assert.True(status == HttpStatusCode.NotFound, body);
    }

    [Fact]
    public async Task Licence_refresh_key_replace_and_partner_calls_are_refused_by_the_licence_servers()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/LicenseStatus");
        Assert.True(status == HttpStatusCode.OK, body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/LicenseStatus/Pbx.RefreshLicenseStatus");
        // A refusal from the licence servers reaches the client as a 500.
        Assert.True(status == HttpStatusCode.InternalServerError, body);
        // The partner lookup reaches the refusing stand-in, which answers 403: the generic reseller error.
        var asked = XapiHost.Erp.Requests.Count;
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/LicenseStatus/Pbx.PartnerInfo(resellerId='1234')");
        Assert.True(status == HttpStatusCode.InternalServerError, body);
        Assert.Contains("license_error.ResellerOtherError", body);
        // Skip(asked) looks only at the requests made by this call, since the recorder also keeps
        // earlier ones.
        Assert.Contains("GET /api/key/ResellerInfo?resellerId=1234", XapiHost.Erp.Requests.Skip(asked));
        // A partner id that is not a number is refused before any call.
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/LicenseStatus/Pbx.PartnerInfo(resellerId='12a')");
        // 12a fails the number check, so the answer is a 400 with INVALID rather than the 500 a
        // reached server gives.
        Assert.True(status == HttpStatusCode.BadRequest, body);
        Assert.Contains("WARNINGS.XAPI.INVALID", body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/LicenseStatus/Pbx.UnlinkPartner");
        Assert.True(status == HttpStatusCode.InternalServerError, body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/LicenseStatus/Pbx.ReplaceLicenseKey", """{ "licenseKey": "ABCD-EFGH-IJKL-MNOP" }""");
        // Either kind of refusal is accepted.
        Assert.True(status is HttpStatusCode.InternalServerError or HttpStatusCode.BadRequest, body);
        // Passes when the stored key is null, empty or lacks ABCD; it fails only when the key that
        // was sent got written.
        Assert.Null(XapiHost.Ps.GetParameterValue("PBX_LICKEY") is { Length: > 0 } key && key.Contains("ABCD") ? key : null);
    }

    [Fact]
    public async Task Services_are_listed_and_started_and_stopped_through_the_service_manager()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Services");
        Assert.True(status == HttpStatusCode.OK, body);
        // Single requires exactly one service with that name in the list.
        var nginx = JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray().Single(s => s.GetProperty("Name").GetString() == "nginx");
        // The web server the console runs behind is not offered for start and stop.
        Assert.False(nginx.GetProperty("StartStopEnabled").GetBoolean());

        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Services/Pbx.Start", """{ "options": { "ServiceNames": ["postgresql"] } }""");
        Assert.True(status == HttpStatusCode.NoContent, body);
        // Start is seen as a postgresql.active file appearing under SystemctlState, and stop as
        // that file going away. Both are awaited, because they may lag behind the 204.
        var active = Path.Combine(XapiHost.SystemctlState, "postgresql.active");
        await Until(() => File.Exists(active));
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Services/Pbx.Stop", """{ "options": { "ServiceNames": ["postgresql"] } }""");
        Assert.True(status == HttpStatusCode.NoContent, body);
        await Until(() => !File.Exists(active));
    }

    static async Task Until(Func<bool> done)
    {
        // At most 200 checks, 50 ms apart (about ten seconds). done is then checked once more, so
        // a late success still passes.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task Active_calls_are_listed_and_a_dropped_call_leaves_the_list()
    {
        // A random call id from a range of its own, so a leftover row from an earlier run is not
        // taken for this call.
        var callId = Random.Shared.Next(62_000_000, 62_999_999);
        // Saving this connection is what puts the call in the active-calls list.
        var leg = new ActiveConnection { CallID = callId, InternalParty = XapiHost.Ps.GetDNByNumber(XapiHost.Owner), ExternalParty = "+15550162", Status = ConnectionStatus.Connected };
        leg.Save();
        try
        {
            using var client = XapiHost.Client();
            string body = null;
            // Until takes a synchronous predicate, so the async Send is waited on with .Result.
            await Until(() => (body = Send(client, HttpMethod.Get, "/xapi/v1/ActiveCalls").Result.Body).Contains($"\"Id\":{callId}"));
            var (status, dropBody) = await Send(client, HttpMethod.Post, $"/xapi/v1/ActiveCalls({callId})/Pbx.DropCall");
            Assert.True(status == HttpStatusCode.NoContent, dropBody);
            // The drop is checked right away on the phone system's participants, and then the list
            // is polled until the call leaves it.
            Assert.Empty(XapiHost.Ps.GetCallParticipants(callId));
            await Until(() => !Send(client, HttpMethod.Get, "/xapi/v1/ActiveCalls").Result.Body.Contains($"\"Id\":{callId}"));
        }
        finally
        {
            // Reloaded by ID; ?. skips the delete when the drop already removed the connection.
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
        // Only the status is checked for the $select query.
        Assert.True(status == HttpStatusCode.OK, body);
        // A number that is no DN gets no routes entry.
        var owner = XapiHost.Ps.GetDNByNumber(XapiHost.Owner).ID;
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Defs/Pbx.GetRoutes", $$"""{ "ids": [{{owner}}, -5] }""");
        // -5 is not a DN, so the routes answer must hold a single entry, the owner's.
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
        // The ErpCode filter must match at least one country.
        Assert.NotEmpty(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray());
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/NetworkInterfaces");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.NotEmpty(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray());
        // Without a sign-in the interfaces are not listed.
        using var anonymous = XapiHost.Anonymous();
        // Interfaces require a sign-in, so an anonymous caller gets a 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(anonymous, HttpMethod.Get, "/xapi/v1/NetworkInterfaces")).Status);
    }

    [Fact]
    public async Task Tenant_properties_are_created_changed_and_removed()
    {
        // A GUID-based name, so a leftover property from an earlier run cannot collide with it.
        var name = "XAPI_TEST_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/TenantProperties", $$"""{ "Name": "{{name}}", "Value": "one", "Description": "test" }""");
        // Creation answers 201, and the value is then read straight from the tenant.
        Assert.True(status == HttpStatusCode.Created, body);
        Assert.Equal("one", XapiHost.Ps.GetTenant().GetPropertyValue(name));
        (status, body) = await Send(client, HttpMethod.Patch, $"/xapi/v1/TenantProperties('{name}')", """{ "Value": "two" }""");
        Assert.True(status is HttpStatusCode.OK or HttpStatusCode.NoContent, body);
        Assert.Equal("two", XapiHost.Ps.GetTenant().GetPropertyValue(name));
        (status, body) = await Send(client, HttpMethod.Delete, $"/xapi/v1/TenantProperties('{name}')");
        Assert.True(status == HttpStatusCode.NoContent, body);
        Assert.Null(XapiHost.Ps.GetTenant().GetPropertyValue(name));
        (status, _) = await Send(client, HttpMethod.Delete, $"/xapi/v1/TenantProperties('{name}')");
        // A second delete of the same name is a 404, not a silent 204.
        Assert.Equal(HttpStatusCode.NotFound, status);
    }

    /// <summary>
    /// Used by Sql and Count to seed and check tables directly, outside the host's services.
    /// </summary>
    static readonly NpgsqlDataSource Db = NpgsqlDataSource.Create("Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Database=database_single");

    internal static async Task Sql(string sql, params object[] values)
    {
        await using var cmd = Db.CreateCommand(sql);
        // Values bind by position, to $1, $2 and so on, in the order given.
        foreach (var value in values) cmd.Parameters.AddWithValue(value);
        await cmd.ExecuteNonQueryAsync();
    }

    internal static async Task<long> Count(string sql, params object[] values)
    {
        await using var cmd = Db.CreateCommand(sql);
        foreach (var value in values) cmd.Parameters.AddWithValue(value);
        // The scalar is converted to long, so both a count(*) and an INSERT … RETURNING id can be
        // read through it.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Event_logs_are_listed_exported_and_purged_and_a_non_admin_sees_only_the_own_groups_rows()
    {
        // A random event id from a range of its own. It ties together the eventmessage row and
        // both eventlog rows, and cleanup finds them by it.
        var eventId = Random.Shared.Next(620_000_000, 629_999_999);
        // The group has a group_owners role, so the extension below is a group owner but not an
        // admin.
        var group = XapiHost.Ps.GetTenant().CreateGroup("EventLogs" + eventId,
            [new RoleDescription { Name = "group_owners", RightsData = "<role name=\"group_owners\"/>" }]);
        group.Save();
        var owner = XapiHost.Ps.GetTenant().CreateExtension("62" + Random.Shared.Next(100000, 999999));
        owner.GroupMembership = [group.CreateGroupMember(owner, "<role name=\"group_owners\"/>")];
        owner.Save();
        await Sql("INSERT INTO eventmessage (eventid, message) VALUES ($1, 'Trunk %1 is down')", eventId);
        // Two rows share the event id: one is tagged with the group's number, the other with a
        // group that matches nothing. The template's %1 is filled from params, which gives Trunk
        // own is down.
        await Sql("INSERT INTO eventlog (entrytype, source, eventid, timegenerated, params, group_dn) VALUES (1, 'test', $1, now(), ARRAY['own'], $2), (1, 'test', $1, now(), ARRAY['other'], 'no-such-group')", eventId, group.Number);
        try
        {
            using var admin = XapiHost.Client();
            var (status, body) = await Send(admin, HttpMethod.Get, $"/xapi/v1/EventLogs?$filter=EventId eq {eventId}");
            Assert.True(status == HttpStatusCode.OK, body);
            // The admin sees both rows, whichever group each is tagged with.
            Assert.Equal(2, JsonDocument.Parse(body).RootElement.GetProperty("value").GetArrayLength());
            (status, body) = await Send(admin, HttpMethod.Get, "/xapi/v1/EventLogs/Pbx.DownloadEventLogs()");
            Assert.True(status == HttpStatusCode.OK, body);
            // The export is CSV that starts with this exact header line.
            Assert.StartsWith("Level,Event ID,Date & Time,Details,Source,Department", body);
            Assert.Contains("Trunk own is down", body);

            using var groupOwner = XapiHost.Client(owner.Number);
            (status, body) = await Send(groupOwner, HttpMethod.Get, $"/xapi/v1/EventLogs?$filter=EventId eq {eventId}");
            Assert.True(status == HttpStatusCode.OK, body);
            // The group owner sees only the row tagged with its own group.
            var row = Assert.Single(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray());
            Assert.Equal(group.Number, row.GetProperty("Group").GetString());
            // Only admins purge the log.
            (status, _) = await Send(groupOwner, HttpMethod.Post, "/xapi/v1/EventLogs/Pbx.PurgeEventLog");
            // Purging requires admin rights, so the group owner gets a 403.
            Assert.Equal(HttpStatusCode.Forbidden, status);
            (status, body) = await Send(admin, HttpMethod.Post, "/xapi/v1/EventLogs/Pbx.PurgeEventLog");
            Assert.True(status == HttpStatusCode.NoContent, body);
            // Checked right after the 204, without polling.
            Assert.Equal(0, await Count("SELECT count(*) FROM eventlog WHERE eventid = $1", eventId));
        }
        finally
        {
            // Cleanup by event id, then the extension before its group.
            await Sql("DELETE FROM eventlog WHERE eventid = $1", eventId);
            await Sql("DELETE FROM eventmessage WHERE eventid = $1", eventId);
            XapiHost.Ps.GetByID<Extension>(owner.ID)?.Delete();
            XapiHost.Ps.GetByID<Group>(group.ID)?.Delete();
        }
    }

    [Fact]
    public async Task Calls_and_chats_of_a_period_are_purged_and_a_period_with_all_is_refused()
    {
        var id = Random.Shared.Next(620_000_000, 629_999_999);
        // A fixed old start time, so that both the call and the chat message fall inside the
        // one-day period sent below.
        var start = new DateTimeOffset(2001, 6, 2, 10, 0, 0, TimeSpan.Zero);
        await Sql("INSERT INTO cl_calls (id, start_time, end_time, is_answered) VALUES ($1, $2, $2, true)", id, start);
        // Count runs the INSERT … RETURNING, which yields the new conversation id.
        var conversation = (int)await Count("INSERT INTO chat_conversation (party) VALUES ('purge62') RETURNING id");
        var file = "purge62-" + Guid.NewGuid().ToString("N") + ".txt";
        // The attachment file sits under Data/Chat in the instance folder and is named in
        // internal_file_name.
        var attachment = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat", file);
        Directory.CreateDirectory(Path.GetDirectoryName(attachment));
        File.WriteAllText(attachment, "attached");
        await Sql("INSERT INTO chat_message (fkid_chat_conversation, message, time_sent, internal_file_name) VALUES ($1, 'old', $2, $3)", conversation, start, file);
        try
        {
            using var client = XapiHost.Client();
            // All set to true together with a Stop is refused, and the seeded call must still be
            // there afterwards.
            var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/PurgeCalls", """{ "period": { "All": true, "Stop": "2001-06-03T00:00:00Z" } }""");
            Assert.True(status == HttpStatusCode.BadRequest, body);
            Assert.Equal(1, await Count("SELECT count(*) FROM cl_calls WHERE id = $1", id));
            (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/PurgeCalls", """{ "period": { "All": false, "Start": "2001-06-02T00:00:00Z", "Stop": "2001-06-03T00:00:00Z" } }""");
            Assert.True(status == HttpStatusCode.NoContent, body);
            // Calls are purged in the background, so the count is polled for up to about ten
            // seconds.
            for (var i = 0; i < 200 && await Count("SELECT count(*) FROM cl_calls WHERE id = $1", id) > 0; i++) await Task.Delay(50);
            Assert.Equal(0, await Count("SELECT count(*) FROM cl_calls WHERE id = $1", id));

            // Chat messages of the period go with their attachment, and their emptied conversation.
            (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/PurgeChats", """{ "period": { "All": false, "Start": "2001-06-02T00:00:00Z", "Stop": "2001-06-03T00:00:00Z" } }""");
            Assert.True(status == HttpStatusCode.NoContent, body);
            // The conversation goes once its last message does; then the message count is checked
            // and the file's removal is awaited.
            await Until(() => Count("SELECT count(*) FROM chat_conversation WHERE id = $1", conversation).Result == 0);
            Assert.Equal(0, await Count("SELECT count(*) FROM chat_message WHERE fkid_chat_conversation = $1", conversation));
            await Until(() => !File.Exists(attachment));
        }
        finally
        {
            // Each delete is harmless when the purge has already removed the row, and File.Delete
            // does not throw for a missing file.
            await Sql("DELETE FROM cl_calls WHERE id = $1", id);
            await Sql("DELETE FROM chat_message WHERE fkid_chat_conversation = $1", conversation);
            await Sql("DELETE FROM chat_conversation WHERE id = $1", conversation);
            File.Delete(attachment);
        }
    }

    [Fact]
    public async Task Purging_all_logs_erases_the_captures_and_measures_the_log_folders_again()
    {
        var logs = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs");
        Directory.CreateDirectory(logs);
        var capture = Path.Combine(logs, "test62.pcap");
        // 4096 zero bytes written as a capture file in the logs folder.
        File.WriteAllBytes(capture, new byte[4096]);
        // -1 marks the size as not yet measured, and a new measurement must replace it with a
        // value of 0 or more.
        XapiHost.Ps.SetParameter("LOGS_USED_SPACE", "-1");
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/PurgeAllLogs");
        Assert.True(status == HttpStatusCode.NoContent, body);
        // Both the erasure and the new measurement happen in the background, so they are polled
        // together.
        await Until(() => !File.Exists(capture) && XapiHost.Ps.GetParameterValue("LOGS_USED_SPACE") != "-1");
        Assert.True(long.Parse(XapiHost.Ps.GetParameterValue("LOGS_USED_SPACE")) >= 0);
    }

    [Fact]
    public async Task The_local_directory_is_listed_and_refused_on_a_hosted_system()
    {
        // A unique folder with two subfolders; the names are sorted before the comparison.
        var root = Path.Combine(TestEnvironment.AppData, "dirs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "alpha"));
        Directory.CreateDirectory(Path.Combine(root, "beta"));
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/GetDirectoryInfo", $$"""{ "parameters": { "Path": "{{root}}", "Filesystem": "Local" } }""");
        Assert.True(status == HttpStatusCode.OK, body);
        var dirs = JsonDocument.Parse(body).RootElement.GetProperty("Dirs").EnumerateArray().Select(d => d.GetString()).Order();
        Assert.Equal(["alpha", "beta"], dirs);
        var hosted = XapiHost.Ps.GetParameterValue("HOSTED_BRIVOLIA");
        // With the hosted flag at 1, the same request must be refused. finally writes back the
        // saved value, or 0 when the flag was unset.
        XapiHost.Ps.SetParameter("HOSTED_BRIVOLIA", "1");
        try
        {
            (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/GetDirectoryInfo", $$"""{ "parameters": { "Path": "{{root}}", "Filesystem": "Local" } }""");
            Assert.True(status == HttpStatusCode.BadRequest, body);
        }
        finally
        {
            XapiHost.Ps.SetParameter("HOSTED_BRIVOLIA", hosted ?? "0");
        }
    }

    [Fact]
    public async Task DN_properties_are_created_read_changed_and_deleted_and_an_unknown_number_is_not_found()
    {
        var name = "XAPI_TEST_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/DNProperties/Pbx.CreateDNProperty",
            $$"""{ "dnNumber": "{{XapiHost.Owner}}", "property": { "Name": "{{name}}", "Value": "one" } }""");
        // Any success status is accepted for the create.
        Assert.True(status is HttpStatusCode.OK or HttpStatusCode.NoContent or HttpStatusCode.Created, body);
        Assert.Equal("one", XapiHost.Ps.GetDNByNumber(XapiHost.Owner).GetPropertyValue(name));
        (status, body) = await Send(client, HttpMethod.Get, $"/xapi/v1/DNProperties/Pbx.GetDNPropertyByName(dnNumber='{XapiHost.Owner}',name='{name}')");
        Assert.True(status == HttpStatusCode.OK, body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/DNProperties/Pbx.UpdateDNProperty",
            $$"""{ "dnNumber": "{{XapiHost.Owner}}", "property": { "Name": "{{name}}", "Value": "two" } }""");
        Assert.True(status is HttpStatusCode.OK or HttpStatusCode.NoContent, body);
        Assert.Equal("two", XapiHost.Ps.GetDNByNumber(XapiHost.Owner).GetPropertyValue(name));
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/DNProperties/Pbx.DeleteDNProperty",
            $$"""{ "dnNumber": "{{XapiHost.Owner}}", "propertyName": "{{name}}" }""");
        Assert.True(status is HttpStatusCode.OK or HttpStatusCode.NoContent, body);
        Assert.Null(XapiHost.Ps.GetDNByNumber(XapiHost.Owner).GetPropertyValue(name));
        (status, _) = await Send(client, HttpMethod.Get, "/xapi/v1/DNProperties/Pbx.GetPropertiesByDn(dnNumber='no-such-dn')");
        // A DN number that does not exist gives a 404.
        Assert.Equal(HttpStatusCode.NotFound, status);
    }

    [Fact]
    public async Task Multi_company_mode_is_set_by_a_global_admin_only()
    {
        // Number for the system-admin client; finally deletes an extension with this number if one
        // exists.
        var admin = "62" + Random.Shared.Next(100000, 999999);
        var before = XapiHost.Ps.GetParameterValue("MULTICOMPANYMODE");
        try
        {
            using var client = XapiHost.Client();
            var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/SystemStatus/Pbx.SetMultiCompanyMode", """{ "enable": true }""");
            // The owner's client turns the mode on.
            Assert.True(status == HttpStatusCode.NoContent, body);
            Assert.Equal("1", XapiHost.Ps.GetParameterValue("MULTICOMPANYMODE"));
            // A system admin is an admin but not a global one.
            using var systemAdmin = XapiHost.Client(admin, "system_admins");
            (status, _) = await Send(systemAdmin, HttpMethod.Post, "/xapi/v1/SystemStatus/Pbx.SetMultiCompanyMode", """{ "enable": false }""");
            // The system admin is refused, and the check below shows the mode stayed on.
            Assert.Equal(HttpStatusCode.Forbidden, status);
            Assert.Equal("1", XapiHost.Ps.GetParameterValue("MULTICOMPANYMODE"));
        }
        finally
        {
            // Writes back the value saved at the start, or 0 when it was unset.
            XapiHost.Ps.SetParameter("MULTICOMPANYMODE", before ?? "0");
            (XapiHost.Ps.GetDNByNumber(admin) as Extension)?.Delete();
        }
    }

    [Fact]
    public async Task A_help_link_is_issued_for_the_caller_redeemed_once_and_its_period_is_bounded()
    {
        // The link is built from this parameter, so a value is set when it is missing.
        if (XapiHost.Ps.GetParameterValue("WEB_ROOT_EXT_SEC") == null) XapiHost.Ps.SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.test.local:5001/");
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/SystemStatus/Pbx.GetRequestHelpLink(grantPeriodDays=3)");
        Assert.True(status == HttpStatusCode.OK, body);
        var link = JsonDocument.Parse(body).RootElement.GetProperty("value").GetString();
        Assert.StartsWith(XapiHost.Ps.GetParameterValue("WEB_ROOT_EXT_SEC") + "#/support?token=", link);
        var help = XapiHost.Services.GetRequiredService<XAPI.Services.IRequestHelpService>();
        // token= is six characters long, so the token starts six characters after its index.
        var token = link[(link.IndexOf("token=") + 6)..];
        Assert.True(help.TryUnpackToken(token, out var data));
        Assert.Equal(XapiHost.Owner, data.Value.user);
        // A second unpack fails, so each token can be redeemed only once.
        Assert.False(help.TryUnpackToken(token, out _));
        (status, _) = await Send(client, HttpMethod.Get, "/xapi/v1/SystemStatus/Pbx.GetRequestHelpLink(grantPeriodDays=11)");
        // Three days was accepted above and eleven is refused.
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Fact]
    public async Task The_activity_log_lists_its_numbers_filters_by_number_refuses_a_page_too_large_and_is_purged()
    {
        var logs = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs");
        Directory.CreateDirectory(logs);
        // A log file with a unique name. Its first line has the DN alone in the third
        // tab-separated column; the second line has other- plus the DN there. Filtering by the
        // exact number should therefore keep only the first line.
        var file = Path.Combine(logs, "BRIVOLIAPhoneSystem-test62-" + Guid.NewGuid().ToString("N") + ".blrec");
        var dn = "62" + Random.Shared.Next(100000, 999999);
        File.WriteAllLines(file, [
            $"2026-01-05T10:00:00Z\terror\t{dn}\tcall-{dn}\tRegistration of {dn} failed",
            $"2026-01-05T10:00:01Z\tinfo\tother-{dn}\tcall-x{dn}\tSomething else",
        ]);
        try
        {
            using var client = XapiHost.Client();
            var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/ActivityLog/Pbx.GetFilter()");
            Assert.True(status == HttpStatusCode.OK, body);
            // The filter list offers the DN that was read from the file.
            Assert.Contains($"\"Number\":\"{dn}\"", body);
            (status, body) = await Send(client, HttpMethod.Get,
                $"/xapi/v1/ActivityLog/Pbx.GetLogs(startDate=2026-01-01T00:00:00Z,endDate=2026-01-31T00:00:00Z,extension='{dn}',call=null,search=null,severity=null,top=10,skip=0)");
            Assert.True(status == HttpStatusCode.OK, body);
            // The exact-number filter leaves a single record.
            var record = Assert.Single(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray());
            Assert.Contains($"Registration of {dn} failed", record.GetProperty("Message").GetString());
            (status, body) = await Send(client, HttpMethod.Get,
                $"/xapi/v1/ActivityLog/Pbx.GetLogs(startDate=2026-01-01T00:00:00Z,endDate=2026-01-31T00:00:00Z,extension='{dn}',call=null,search=null,severity=null,top=100001,skip=0)");
            // A page size of 100001 is refused with a 400.
            Assert.True(status == HttpStatusCode.BadRequest, body);
            // The purge deletes the log files and asks the phone system to purge its own.
            (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/ActivityLog/Pbx.PurgeLogs");
            Assert.True(status is HttpStatusCode.OK or HttpStatusCode.NoContent, body);
            Assert.False(File.Exists(file));
            // PURGE_BINARY_LOG set to 1 is how the phone system is asked to purge its own log;
            // finally sets it back to 0.
            Assert.Equal("1", XapiHost.Ps.GetParameterValue("PURGE_BINARY_LOG"));
        }
        finally
        {
            File.Delete(file);
            XapiHost.Ps.SetParameter("PURGE_BINARY_LOG", "0");
        }
    }

    [Fact]
    public async Task The_support_package_is_a_zip_and_extra_logging_a_text()
    {
        using var client = XapiHost.Client();
        using var response = await client.GetAsync("/xapi/v1/SupportInfo");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);
        // The body must open as a zip archive with at least one entry.
        using (var zip = new System.IO.Compression.ZipArchive(await response.Content.ReadAsStreamAsync()))
            Assert.NotEmpty(zip.Entries);
        using var extra = await client.GetAsync("/xapi/v1/ExtraLogging(network)");
        Assert.Equal(HttpStatusCode.OK, extra.StatusCode);
        Assert.NotEmpty(await extra.Content.ReadAsStringAsync());
        // Extension 100 with the users role must be refused the support package.
        using var user = XapiHost.Client("100", "users");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/xapi/v1/SupportInfo")).StatusCode);
    }

    [Fact]
    public async Task The_firewall_check_starts_and_stops_with_its_state()
    {
        // The STUN servers and the SIP-ALG detector are asked at this machine.
        foreach (var name in new[] { "STUNSRV", "STUNSRV2", "STUNSRV3", "SIPALG_DETECTOR_HOST" })
            XapiHost.Ps.SetParameter(name, "127.0.0.1");
        using var client = XapiHost.Client();
        // The STUN servers and the SIP-ALG detector were pointed at this machine above, before the
        // check starts.
        var (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Firewall/Pbx.StartCheck");
        Assert.True(status == HttpStatusCode.NoContent, body);
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Firewall");
        Assert.True(status == HttpStatusCode.OK, body);
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/Firewall/Pbx.StopCheck");
        Assert.True(status == HttpStatusCode.NoContent, body);
        JsonElement state = default;
        // Up to 600 reads, 50 ms apart (about thirty seconds), leaving once Running is false.
        // state keeps the last read for the checks below.
        for (var i = 0; i < 600; i++)
        {
            state = JsonDocument.Parse((await Send(client, HttpMethod.Get, "/xapi/v1/Firewall")).Body).RootElement;
            if (!state.GetProperty("Running").GetBoolean()) break;
            await Task.Delay(50);
        }
        Assert.False(state.GetProperty("Running").GetBoolean());
        Assert.False(state.GetProperty("Stopping").GetBoolean());
        // A stopped check still leaves its HTML report.
        Assert.False(string.IsNullOrEmpty(state.GetProperty("Html").GetString()));
    }

    [Fact]
    public async Task The_update_schedule_is_read_and_changed_and_an_install_with_an_unknown_list_is_refused()
    {
        using var client = XapiHost.Client();
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/GetUpdateSettings()");
        Assert.True(status == HttpStatusCode.OK, body);
        // The current setting is saved, so the test can flip it and finally can write it back.
        var enabled = JsonDocument.Parse(body).RootElement.GetProperty("AutoUpdateEnabled").GetBoolean();
        try
        {
            (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/SetUpdateSettings", $$"""{ "settings": { "AutoUpdateEnabled": {{(!enabled).ToString().ToLowerInvariant()}} } }""");
            Assert.True(status == HttpStatusCode.NoContent, body);
            (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/GetUpdateSettings()");
            Assert.Equal(!enabled, JsonDocument.Parse(body).RootElement.GetProperty("AutoUpdateEnabled").GetBoolean());
        }
        finally
        {
            await Send(client, HttpMethod.Post, "/xapi/v1/SetUpdateSettings", $$"""{ "settings": { "AutoUpdateEnabled": {{enabled.ToString().ToLowerInvariant()}} } }""");
        }
        // Without a reviewed licence updates are not allowed: refused before the list key is looked up.
        (status, body) = await Send(client, HttpMethod.Post, "/xapi/v1/InstallUpdates", $$"""{ "install": { "Key": "{{Guid.NewGuid()}}", "Entries": [] } }""");
        // A 500 without the not-found message shows the request failed before the random key was
        // looked up.
        Assert.True(status == HttpStatusCode.InternalServerError, body);
        Assert.DoesNotContain("Requested update not found", body);
    }
}
