/*
 * Tests ring groups and queues through the test host's HTTP client, parsing responses with
 * JsonDocument. The queue-member test builds its queue directly through XapiHost.Ps because
 * creating a queue over HTTP is refused without a paid licence. Every test that creates an object
 * deletes it in finally. The queue tests use Ps lookups by number to confirm that nothing is left
 * under that number.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area C: queues and ring groups, through the test host.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class RoutingGroupsTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task A_ring_group_is_made_with_a_free_number_and_its_members_and_an_unknown_member_is_refused()
    {
        using var client = XapiHost.Client();
        var created = await client.PostAsync("/xapi/v1/RingGroups", Json("""{ "Name": "62cd ring", "RingTime": 20, "Members": [ { "Number": "000" } ] }"""));
        var body = await created.Content.ReadAsStringAsync();
        Assert.True(created.StatusCode == HttpStatusCode.Created, body);
        // The try block starts only after the Id has been parsed. A failed create therefore throws
        // before any cleanup, and the finally always has a real key to delete.
        var id = JsonDocument.Parse(body).RootElement.GetProperty("Id").GetInt32();
        try
        {
            // Without $expand=Members the Members collection would not be returned inline, and the
            // GetProperty call would fail.
            var read = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/RingGroups({id})?$expand=Members")).RootElement;
            Assert.Equal("62cd ring", read.GetProperty("Name").GetString());
            Assert.Equal(20, read.GetProperty("RingTime").GetInt32());
            Assert.Equal(["000"], read.GetProperty("Members").EnumerateArray().Select(m => m.GetProperty("Number").GetString()));

            // 62999 is used as an unknown member number. The patch must be refused.
            var refused = await client.PatchAsync($"/xapi/v1/RingGroups({id})", Json("""{ "Members": [ { "Number": "62999" } ] }"""));
            var refusedBody = await refused.Content.ReadAsStringAsync();
            Assert.True(refused.StatusCode == HttpStatusCode.BadRequest, refusedBody);
            // Reading the group again shows that the refused patch did not partly apply: the
            // single original member "000" is still the only one.
            var again = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/RingGroups({id})?$expand=Members")).RootElement;
            Assert.Single(again.GetProperty("Members").EnumerateArray());
        }
        finally
        {
            var deleted = await client.DeleteAsync($"/xapi/v1/RingGroups({id})");
            Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task A_queue_number_is_offered_and_making_a_queue_is_refused_without_a_paid_licence()
    {
        using var client = XapiHost.Client();
        var free = await client.GetAsync("/xapi/v1/Queues/Pbx.GetFirstAvailableQueueNumber()");
        var freeBody = await free.Content.ReadAsStringAsync();
        Assert.True(free.StatusCode == HttpStatusCode.OK, freeBody);
        var number = JsonDocument.Parse(freeBody).RootElement.GetProperty("Number").GetString();
        // A null DN confirms that the offered number is not already taken by any extension.
        Assert.Null(XapiHost.Ps.GetDNByNumber(number));

        var post = await client.PostAsync("/xapi/v1/Queues", Json($$"""{ "Name": "62cd queue", "Number": "{{number}}" }"""));
        Assert.Equal(HttpStatusCode.Forbidden, post.StatusCode);
        // Checking again confirms that the refused POST created nothing under the offered number.
        Assert.Null(XapiHost.Ps.GetDNByNumber(number));
    }

    [Fact]
    public async Task A_queues_agents_and_managers_are_read_its_statistics_reset_refused_without_a_paid_licence_and_it_is_deleted()
    {
        var ps = XapiHost.Ps;
        using var owner = ps.GetDNByNumber(XapiHost.Owner);
        // Built and saved through Ps because the API would refuse the create. The owner's DN
        // becomes both agent and manager, and Save must run before the HTTP reads so they can see
        // it.
        var queue = ps.GetTenant().CreateQueue("62801");
        queue.Name = "62cd queue";
        queue.CreateAgent(owner);
        queue.CreateManager(owner);
        queue.Save();
        using var client = XapiHost.Client();
        try
        {
            // Navigation collections come back wrapped in an OData "value" array.
            var agents = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/Queues({queue.ID})/Agents")).RootElement.GetProperty("value");
            Assert.Equal([XapiHost.Owner], agents.EnumerateArray().Select(a => a.GetProperty("Number").GetString()));
            var managers = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/Queues({queue.ID})/Managers")).RootElement.GetProperty("value");
            Assert.Equal([XapiHost.Owner], managers.EnumerateArray().Select(a => a.GetProperty("Number").GetString()));

            // The action is posted with an empty JSON object as its body. Only the refusal status
            // is checked.
            var reset = await client.PostAsync($"/xapi/v1/Queues({queue.ID})/Pbx.ResetQueueStatistics", Json("{}"));
            Assert.Equal(HttpStatusCode.Forbidden, reset.StatusCode);
        }
        finally
        {
            var deleted = await client.DeleteAsync($"/xapi/v1/Queues({queue.ID})");
            // The delete must return exactly NoContent, not just any success code.
            Assert.True(deleted.StatusCode == HttpStatusCode.NoContent, await deleted.Content.ReadAsStringAsync());
        }
        // The number 62801 must be free again after the queue is deleted.
        Assert.Null(ps.GetDNByNumber("62801"));
    }
}
