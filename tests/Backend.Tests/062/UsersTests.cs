/*
 * Exercises the Users endpoints of the administration API through XapiHost's signed-in client,
 * checking both the HTTP replies and the extensions stored in the phone system. The tests cover
 * creating a user without a number, refusing a number that is already taken, and adding a phone by
 * PATCH and then fetching its provisioning file. Each test deletes the extension it made in a
 * finally block, so a failed assertion leaves nothing behind. The phone test also overwrites five
 * provisioning parameters and puts back their old values afterwards, deleting any that were unset.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// xUnit runs the tests of one collection one after another, which these tests need because they
/// change parameters of the one shared phone system.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class UsersTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task A_user_created_without_a_number_gets_the_first_free_one_and_is_read_back()
    {
        using var client = XapiHost.Client();
        // The body has no Number, so the server has to choose one.
        var response = await client.PostAsync("/xapi/v1/Users", Json("""{ "FirstName": "Xapi", "LastName": "Created", "EmailAddress": "xapi.created@example.com" }"""));
        var body = await response.Content.ReadAsStringAsync();
        // The body is the failure message, so a refused request shows the server's reply.
        Assert.True(response.IsSuccessStatusCode, body);
        var created = JsonDocument.Parse(body).RootElement;
        var id = created.GetProperty("Id").GetInt32();
        try
        {
            var number = created.GetProperty("Number").GetString();
            Assert.False(string.IsNullOrEmpty(number));
            // The stored extension is read straight from the phone system, so the check does not
            // rest only on the echoed response.
            var stored = XapiHost.Ps.GetByID<Extension>(id);
            Assert.Equal(("Xapi", "Created", number), (stored.FirstName, stored.LastName, stored.Number));

            var read = await client.GetAsync($"/xapi/v1/Users({id})");
            var readBody = await read.Content.ReadAsStringAsync();
            Assert.True(read.StatusCode == HttpStatusCode.OK, readBody);
            Assert.Equal("xapi.created@example.com", JsonDocument.Parse(readBody).RootElement.GetProperty("EmailAddress").GetString());
        }
        finally
        {
            // The ?. skips the delete when the extension is already gone.
            XapiHost.Ps.GetByID<Extension>(id)?.Delete();
        }
    }

    [Fact]
    public async Task A_user_number_that_is_taken_is_refused()
    {
        // Saving extension 62902 before the POST makes that number taken.
        var ext = XapiHost.Ps.GetTenant().CreateExtension("62902");
        ext.Save();
        try
        {
            using var client = XapiHost.Client();
            var response = await client.PostAsync("/xapi/v1/Users", Json("""{ "Number": "62902", "FirstName": "Taken" }"""));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, body);
            // The error body has to name the Number field as the cause.
            Assert.Contains("Number", body);
        }
        finally
        {
            XapiHost.Ps.GetByID<Extension>(ext.ID)?.Delete();
        }
    }

    [Fact]
    public async Task A_phone_added_to_a_user_is_provisioned_and_a_wrong_MAC_is_not()
    {
        var ps = XapiHost.Ps;
        var ext = ps.GetTenant().CreateExtension("62903");
        ext.Save();
        // "N" formats the GUID as 32 hex digits with no hyphens, and [..10] keeps the first 10, so
        // each run gets its own provisioning folder name.
        var secret = "prov62" + Guid.NewGuid().ToString("N")[..10];
        // Next() is never negative and "x8" pads it to 8 hex digits, so "0062" plus those digits
        // gives a 12-digit MAC.
        var mac = "0062" + Random.Shared.Next().ToString("x8");
        // the provisioning folder and the links a set-up system has (the file names its link), put back after
        var names = new[] { "PROVISIONING_FOLDER", "PROVISIONING_LINK_LOCAL", "PROVISIONING_LINK_LOCAL_SEC", "PROVISIONING_LINK_EXT", "PROVISIONING_LINK_EXT_SEC" };
        // A null entry means the parameter was unset, which the finally block turns back into a
        // delete.
        var old = names.Select(ps.GetParameterValue).ToArray();
        try
        {
            // Zip pairs names and values by position, so the folder parameter gets the secret and
            // each link gets its URL.
            foreach (var (name, value) in names.Zip(new[] { secret, "http://127.0.0.1:5000/provisioning/", "https://127.0.0.1:5001/provisioning/", "http://127.0.0.1:5000/provisioning/", "https://127.0.0.1:5001/provisioning/" }))
                ps.SetParameter(name, value);
            using var client = XapiHost.Client();
            // With $$ the single braces stay JSON and only {{mac}} is filled in.
            var patch = await client.PatchAsync($"/xapi/v1/Users({ext.ID})", Json($$"""{ "Phones": [{ "TemplateName": "generic_phone.xml", "Name": "Generic Phone", "MacAddress": "{{mac}}" }] }"""));
            Assert.True(patch.IsSuccessStatusCode, await patch.Content.ReadAsStringAsync());

            // the provisioning index takes the saved phone in on its change notification
            HttpResponseMessage file = null;
            // This tries up to 50 times, waiting 100 ms after each try, so about 5 s in all; file
            // is null on the first pass, and null is not OK.
            for (var i = 0; i < 50 && file?.StatusCode != HttpStatusCode.OK; i++, await Task.Delay(100))
                file = await client.GetAsync($"provisioning/{secret}/{mac}.cfg");
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            Assert.Contains("account.1.number=62903", await file.Content.ReadAsStringAsync());
            // A MAC with no phone under the same folder must get 404, not some default file.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"provisioning/{secret}/0062ffffffff.cfg")).StatusCode);
        }
        finally
        {
            for (var i = 0; i < names.Length; i++)
                if (old[i] != null) ps.SetParameter(names[i], old[i]);
                else ps.DeleteParameter(names[i]);
            XapiHost.Ps.GetByID<Extension>(ext.ID)?.Delete();
        }
    }
}
