/*
 * Checks that the update list is read from a stub downloads server and that installing one of its
 * entries is refused. The test points the DOWNLOADS_URL setting at the stub and deletes any
 * DOWNLOADS_URL_OVERRIDE for the run, restoring both in the finally block. It reads GetUpdates,
 * then posts InstallUpdates using that response's Key and the entry's Guid. The refusal is judged
 * three ways: by the status code, by the absence of the template file, and by the stub never
 * having been asked for that file.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>The update lists read from the update server, and installs stopped by the licence, through the test host.</summary>
[Collection(XapiCollection.Name)]
public class UpdatesOpenJobsTests
{
    [Fact]
    public async Task The_update_list_is_read_from_the_update_server_and_its_install_refused_by_the_licence()
    {
        // The stub serves a gateway template list naming gw626.xml, version 7, as "626 Gateway",
        // and an update list; the entry lookup and the version "7" assertion below rest on these
        // texts.
        using var server = new DownloadsServer(new()
        {
            ["gateway/gatewaytemplate.xml"] = "<templates><template><fileName>gw626.xml</fileName><version>7</version><name>626 Gateway</name><description>626</description></template></templates>",
            ["sbc/sbcupdate.xml"] = "<updates><update><version>1.0.0</version><type>release</type></update></updates>",
        });
        // A null value means the parameter was absent, so the finally block deletes it rather than
        // setting it.
        var before = XapiHost.Ps.GetParameterValue("DOWNLOADS_URL");
        var overrideBefore = XapiHost.Ps.GetParameterValue("DOWNLOADS_URL_OVERRIDE");
        XapiHost.Ps.SetParameter("DOWNLOADS_URL", server.Url);
        if (overrideBefore != null) XapiHost.Ps.DeleteParameter("DOWNLOADS_URL_OVERRIDE");
        // This is where an installed template would be written; after the refused install it must
        // not exist.
        var templates = Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "gateways", "gw626.xml");
        try
        {
            using var client = XapiHost.Client();
            var list = await client.GetAsync("/xapi/v1/GetUpdates()");
            var body = await list.Content.ReadAsStringAsync();
            Assert.True(list.StatusCode == HttpStatusCode.OK, body);
            var root = JsonDocument.Parse(body).RootElement;
            // No reviewed licence: the maintenance counts as expired.
            Assert.True(root.GetProperty("IsMaintananceExpired").GetBoolean());
            var entry = root.GetProperty("Entries").EnumerateArray().Single(e => e.GetProperty("Name").GetString() == "626 Gateway");
            Assert.Equal("7", entry.GetProperty("ServerVersion").GetString());

            // The $$ raw string keeps single braces as literal JSON and takes {{ }} as holes. The
            // Key and Guid come from the list just read.
            var install = await client.PostAsync("/xapi/v1/InstallUpdates", new StringContent(
                $$"""{ "install": { "Key": "{{root.GetProperty("Key").GetString()}}", "Entries": [ "{{entry.GetProperty("Guid").GetString()}}" ] } }""", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.InternalServerError, install.StatusCode);
            Assert.False(File.Exists(templates));
            // The stub was never asked for the template file, so nothing was fetched before the
            // refusal. The list is enumerated under a lock on itself.
            lock (server.Requested) Assert.DoesNotContain(server.Requested, p => p.EndsWith("gw626.xml"));
        }
        finally
        {
            if (before is null) XapiHost.Ps.DeleteParameter("DOWNLOADS_URL");
            else XapiHost.Ps.SetParameter("DOWNLOADS_URL", before);
            if (overrideBefore != null) XapiHost.Ps.SetParameter("DOWNLOADS_URL_OVERRIDE", overrideBefore);
        }
    }
}
