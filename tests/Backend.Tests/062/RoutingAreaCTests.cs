/*
 * Tests the caller blacklist and the fax extension endpoints through the test host's HTTP client.
 * Each blacklist test checks its result against the IPhoneBlackList service taken from the host's
 * container, not by reading it back over HTTP. Each one also takes a snapshot of the entries first
 * and restores it in finally, so a failed assertion leaves no caller behind.
 */
using System.Net;
using System.Text;
using ConfigurationManagementModel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area C: routing objects and devices, through the test host.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class RoutingAreaCTests
{
    /// <summary>
    /// Wraps raw JSON in a UTF-8 body marked application/json, which is the form the endpoints read
    /// as a request payload.
    /// </summary>
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task A_blacklisted_caller_is_added_once_and_deleted()
    {
        var list = XapiHost.Services.GetRequiredService<IPhoneBlackList>();
        // Without this snapshot, a caller left behind by an aborted run would make the first POST
        // of a rerun fail with the already-in-use refusal.
        var before = list.GetPhoneBlackListEntries();
        try
        {
            using var client = XapiHost.Client();
            var created = await client.PostAsync("/xapi/v1/BlackListNumbers", Json("""{ "CallerId": "62900111", "Description": "nuisance" }"""));
            var body = await created.Content.ReadAsStringAsync();
            // The response body is the assertion message, so a wrong status shows the server's own
            // error text.
            Assert.True(created.StatusCode == HttpStatusCode.Created, body);
            // Reading the service directly shows that the POST reached the store, not just that
            // the endpoint answered.
            Assert.Contains(list.GetPhoneBlackListEntries(), e => e.CallerID == "62900111" && e.Description == "nuisance");

            // The same caller again is refused as already in use.
            var again = await client.PostAsync("/xapi/v1/BlackListNumbers", Json("""{ "CallerId": "62900111" }"""));
            var againBody = await again.Content.ReadAsStringAsync();
            Assert.True(again.StatusCode == HttpStatusCode.BadRequest, againBody);
            Assert.Contains("WARNINGS.XAPI.ALREADY_IN_USE", againBody);

            // The key goes in OData form, with the caller id quoted as a string key.
            var deleted = await client.DeleteAsync("/xapi/v1/BlackListNumbers('62900111')");
            Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
            Assert.DoesNotContain(list.GetPhoneBlackListEntries(), e => e.CallerID == "62900111");
        }
        finally
        {
            list.SetPhoneBlackListEntries(before);
        }
    }

    [Fact]
    public async Task A_blacklisted_callers_description_is_changed_by_a_patch_that_repeats_its_own_caller()
    {
        var list = XapiHost.Services.GetRequiredService<IPhoneBlackList>();
        var before = list.GetPhoneBlackListEntries();
        try
        {
            using var client = XapiHost.Client();
            var created = await client.PostAsync("/xapi/v1/BlackListNumbers", Json("""{ "CallerId": "62900112", "Description": "nuisance" }"""));
            Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());

            // The patch repeats the entry's own CallerId. It must succeed, so the already-in-use
            // check from the first test must not count the entry being patched against itself.
            var patched = await client.PatchAsync("/xapi/v1/BlackListNumbers('62900112')", Json("""{ "CallerId": "62900112", "Description": "calls at night" }"""));
            Assert.True(patched.IsSuccessStatusCode, await patched.Content.ReadAsStringAsync());
            Assert.Contains(list.GetPhoneBlackListEntries(), e => e.CallerID == "62900112" && e.Description == "calls at night");
        }
        finally
        {
            list.SetPhoneBlackListEntries(before);
        }
    }

    [Fact]
    public async Task Creating_a_fax_extension_is_refused_at_the_paid_licence_policy()
    {
        using var client = XapiHost.Client();
        var response = await client.PostAsync("/xapi/v1/Fax", Json("""{ "Number": "62990", "Name": "Fax" }"""));
        // No cleanup follows, because a refused create is expected to leave no extension behind.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}
