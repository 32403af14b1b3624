using System.Net;
using System.Text;
using System.Text.Json;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area C and D: website chat links, SBCs and blocked country codes, through the test host. Names
/// and numbers start 627.
/// </summary>
[Collection(XapiCollection.Name)]
public class RoutingLinksTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    static async Task<JsonElement> Ok(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    [Fact]
    public async Task A_website_link_is_made_within_the_groups_live_chat_maximum_validated_and_bulk_deleted()
    {
        // The live-chat maximum is a group's: it holds for a group owner in multi-company mode.
        using var mode = new MultiCompanyMode();
        var group = XapiHost.Ps.GetTenant().CreateGroup("Links627" + Random.Shared.Next(1000, 9999),
            [new RoleDescription { Name = "group_owners", RightsData = "<role name=\"group_owners\"/>" }]);
        group.SetProperty("LIVE_CHAT_MAX_COUNT", "1");
        group.Save();
        var owner = XapiHost.Ps.GetTenant().CreateExtension("627" + Random.Shared.Next(10000, 99999));
        owner.GroupMembership = [group.CreateGroupMember(owner, "<role name=\"group_owners\"/>")];
        owner.Save();
        using var client = XapiHost.Client(owner.Number);
        try
        {
            var created = await Ok(await client.PostAsync("/xapi/v1/WebsiteLinks", Json(
                $$"""{ "Link": "627link", "Name": "627 chat", "Website": [ "https://a627.test", "https://b627.test" ], "DN": { "Number": "{{owner.Number}}" } }""")), HttpStatusCode.Created);
            Assert.Equal(group.Number, created.GetProperty("Group").GetString());
            Assert.Equal(["https://a627.test", "https://b627.test"], created.GetProperty("Website").EnumerateArray().Select(e => e.GetString()));
            Assert.Contains((await Ok(await client.GetAsync("/xapi/v1/WebsiteLinks"))).GetProperty("value").EnumerateArray(),
                l => l.GetProperty("Link").GetString() == "627link");

            var over = await client.PostAsync("/xapi/v1/WebsiteLinks", Json("""{ "Link": "627over" }"""));
            Assert.Equal(HttpStatusCode.BadRequest, over.StatusCode);
            Assert.Contains("WARNINGS.NO_MORE_NUMBERS_AVAILABLE", await over.Content.ReadAsStringAsync());

            await Ok(await client.PostAsync("/xapi/v1/WebsiteLinks/Pbx.ValidateLink", Json(
                $$"""{ "model": { "Pair": "{{owner.Number}}", "FriendlyName": "627free" } }""")), HttpStatusCode.NoContent);

            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/xapi/v1/WebsiteLinks/Pbx.BulkLinksDelete", Json("""{ "ids": [ "627link", "627none" ] }"""))).StatusCode);
            Assert.Contains((await Ok(await client.GetAsync("/xapi/v1/WebsiteLinks"))).GetProperty("value").EnumerateArray(), l => l.GetProperty("Link").GetString() == "627link");
            await Ok(await client.PostAsync("/xapi/v1/WebsiteLinks/Pbx.BulkLinksDelete", Json("""{ "ids": [ "627link" ] }""")), HttpStatusCode.NoContent);
            Assert.DoesNotContain((await Ok(await client.GetAsync("/xapi/v1/WebsiteLinks"))).GetProperty("value").EnumerateArray(), l => l.GetProperty("Link").GetString() == "627link");
        }
        finally
        {
            foreach (var link in XapiHost.Ps.InitializeStatistics("S_WEBSITELINK").Where(s => s.GetName().StartsWith("627")).ToArray()) link.Delete();
            XapiHost.Ps.GetByID<Extension>(owner.ID)?.Delete();
            XapiHost.Ps.GetByID<Group>(group.ID)?.Delete();
        }
    }

    [Fact]
    public async Task An_SBC_is_made_for_the_group_listed_and_deleted_and_a_second_of_one_name_refused()
    {
        using var client = XapiHost.Client();
        var group = XapiHost.Ps.RootGroup().Number;
        try
        {
            var created = await Ok(await client.PostAsync("/xapi/v1/Sbcs", Json(
                $$"""{ "Name": "627sbcbranch", "DisplayName": "627 branch", "Password": "627secretkey", "Group": "{{group}}" }""")), HttpStatusCode.Created);
            Assert.Equal("627 branch", created.GetProperty("DisplayName").GetString());
            var listed = Assert.Single((await Ok(await client.GetAsync("/xapi/v1/Sbcs"))).GetProperty("value").EnumerateArray(), x => x.GetProperty("Name").GetString() == "627sbcbranch");
            Assert.Equal(group, listed.GetProperty("Group").GetString());

            var twice = await client.PostAsync("/xapi/v1/Sbcs", Json($$"""{ "Name": "627sbcbranch", "DisplayName": "627 again", "Password": "627otherkey", "Group": "{{group}}" }"""));
            Assert.Equal(HttpStatusCode.BadRequest, twice.StatusCode);
            Assert.Contains("WARNINGS.XAPI.ALREADY_IN_USE", await twice.Content.ReadAsStringAsync());
            await Ok(await client.DeleteAsync("/xapi/v1/Sbcs('627sbcbranch')"), HttpStatusCode.NoContent);
        }
        finally
        {
            await client.DeleteAsync("/xapi/v1/Sbcs('627sbcbranch')");
        }
        Assert.DoesNotContain((await Ok(await client.GetAsync("/xapi/v1/Sbcs"))).GetProperty("value").EnumerateArray(), x => x.GetProperty("Name").GetString() == "627sbcbranch");
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/xapi/v1/Sbcs('627sbcbranch')")).StatusCode);
    }

    [Fact]
    public async Task Blocked_country_codes_are_stored_with_the_exit_codes_and_refused_without_an_international_prefix()
    {
        using var client = XapiHost.Client();
        var prefix = XapiHost.Ps.GetParameterValue("INTERNATIONALPREFIX");
        var codes = XapiHost.Ps.GetParameterValue("NOTALLOWED_COUNTRYCODES");
        try
        {
            XapiHost.Ps.SetParameter("INTERNATIONALPREFIX", "00");
            XapiHost.Ps.SetParameter("NOTALLOWED_COUNTRYCODES", "");
            var start = await SettingsSingletonsTests.AuditStart();
            await Ok(await client.PatchAsync("/xapi/v1/CountryCodes", Json("""{ "CountryCodes": [ "627", "44" ] }""")), HttpStatusCode.NoContent);
            await SettingsSingletonsTests.Audited(start, "%[\"627\",\"44\"]%");
            Assert.Equal("00627,0044,+627,+44", XapiHost.Ps.GetParameterValue("NOTALLOWED_COUNTRYCODES"));
            Assert.Equal(["627", "44"], (await Ok(await client.GetAsync("/xapi/v1/CountryCodes"))).GetProperty("CountryCodes").EnumerateArray().Select(e => e.GetString()));

            XapiHost.Ps.DeleteParameter("INTERNATIONALPREFIX");
            var refused = await client.PatchAsync("/xapi/v1/CountryCodes", Json("""{ "CountryCodes": [ "1" ] }"""));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("WARNINGS.INTERNATIONALPREFIX_IS_MISSING", await refused.Content.ReadAsStringAsync());
            Assert.Equal("00627,0044,+627,+44", XapiHost.Ps.GetParameterValue("NOTALLOWED_COUNTRYCODES"));
        }
        finally
        {
            if (prefix is null) XapiHost.Ps.DeleteParameter("INTERNATIONALPREFIX"); else XapiHost.Ps.SetParameter("INTERNATIONALPREFIX", prefix);
            if (codes is null) XapiHost.Ps.DeleteParameter("NOTALLOWED_COUNTRYCODES"); else XapiHost.Ps.SetParameter("NOTALLOWED_COUNTRYCODES", codes);
        }
    }
}
