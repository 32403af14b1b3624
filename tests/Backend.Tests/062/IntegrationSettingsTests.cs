using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area F: the Microsoft 365 and Google settings read and patched (and put back), their directory
/// lookups stopping before an outside server is asked; CRM templates and Teams refused at the
/// licence policies the test sign-in never passes.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class IntegrationSettingsTests
{
    static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    static async Task<JsonElement> Read(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    static async Task NoContent(HttpResponseMessage response) =>
        Assert.True(response.StatusCode == HttpStatusCode.NoContent, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");

    [Fact]
    public async Task Microsoft_365_settings_are_read_and_patched_and_the_directory_lookup_stops_before_graph()
    {
        using var client = XapiHost.Client();
        var before = (await Read(await client.GetAsync("/xapi/v1/Microsoft365Integration"))).GetProperty("ApplicationId").GetString();
        var application = Guid.NewGuid().ToString();
        await NoContent(await client.PatchAsync("/xapi/v1/Microsoft365Integration", Json(new { ApplicationId = application })));
        try
        {
            Assert.Equal(application, (await Read(await client.GetAsync("/xapi/v1/Microsoft365Integration"))).GetProperty("ApplicationId").GetString());

            // The directory status names the application and the portal link; asking the tenant's
            // roles fails before Graph is reached, and the failure is shown.
            var directory = await Read(await client.GetAsync("/xapi/v1/Microsoft365Integration/Pbx.GetMicrosoft365Directory()"));
            Assert.Equal(application, directory.GetProperty("ApplicationId").GetString());
            Assert.Contains("/microsoft", directory.GetProperty("ProvisionUrl").GetString());
            Assert.False(string.IsNullOrEmpty(directory.GetProperty("ExceptionMessage").GetString()));

            // A next-page link that is not Graph's is refused.
            var refused = await client.PostAsync("/xapi/v1/Microsoft365Integration/Pbx.GetM365Users",
                Json(new { options = new { NextPageToken = "https://elsewhere.example/users?page=2", Count = 10 } }));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            // A first page of users, and users by name, stop where Graph's token would be asked for.
            var page = await client.PostAsync("/xapi/v1/Microsoft365Integration/Pbx.GetM365Users", Json(new { options = new { Count = 10 } }));
            Assert.Equal(HttpStatusCode.InternalServerError, page.StatusCode);
            var byName = await client.PostAsync("/xapi/v1/Microsoft365Integration/Pbx.GetUsersByPrincipalNames", Json(new { principalNames = new[] { "a@p62.example" } }));
            Assert.Equal(HttpStatusCode.InternalServerError, byName.StatusCode);
        }
        finally
        {
            await NoContent(await client.PatchAsync("/xapi/v1/Microsoft365Integration", Json(new { ApplicationId = before ?? "" })));
        }
    }

    [Fact]
    public async Task Google_settings_are_read_and_patched_and_the_user_page_is_refused_while_unconfigured_and_fails_where_the_directory_is_asked()
    {
        using var client = XapiHost.Client();
        var before = await Read(await client.GetAsync("/xapi/v1/GoogleSettings"));
        var clientId = $"c62-{Guid.NewGuid():N}";
        var start = before.GetProperty("UserSync").GetProperty("StartingExtensionNumber").GetString();
        // a number as long as the system's extension numbers (ENL), which the model checks
        var first = "62".PadRight(Math.Max(ExtensionUtils.PhonesystemExtensions.GetENL(XapiHost.Ps), 3), '0');
        await NoContent(await client.PatchAsync("/xapi/v1/GoogleSettings", Json(new
        {
            ClientId = clientId,
            IsExtensionSignInEnabled = true,
            UserSync = new { IsEnabled = false, StartingExtensionNumber = first, SyncType = "SyncAllUsers" },
        })));
        try
        {
            var after = await Read(await client.GetAsync("/xapi/v1/GoogleSettings"));
            Assert.Equal((clientId, true, first), (after.GetProperty("ClientId").GetString(), after.GetProperty("IsExtensionSignInEnabled").GetBoolean(),
                after.GetProperty("UserSync").GetProperty("StartingExtensionNumber").GetString()));
            Assert.Contains("/google", after.GetProperty("ProvisionUrl").GetString());

            // Without the directory's credentials the user page is refused (another part's test may have left a key).
            XapiHost.Ps.SetParameter("GOOGLE_SERVICEACCOUNT_KEY", "");
            var users = await client.PostAsync("/xapi/v1/GoogleSettings/Pbx.GetGoogleUsers", Json(new { options = new { Count = 10 } }));
            Assert.Equal(HttpStatusCode.BadRequest, users.StatusCode);
            // ... and so is bot protection, which the same credentials serve.
            var protection = await client.PatchAsync("/xapi/v1/GoogleSettings", Json(new { ReCaptchaEnabled = true }));
            Assert.Equal(HttpStatusCode.BadRequest, protection.StatusCode);
            Assert.Contains("ReCaptchaEnabled", await protection.Content.ReadAsStringAsync());
            Assert.False((await Read(await client.GetAsync("/xapi/v1/GoogleSettings"))).GetProperty("ReCaptchaEnabled").GetBoolean());

            // With a service account key and a customer, the page is asked of the directory client, whose
            // sign-in fails here (the key's token address is the refusing stand-in): the failure is shown.
            var workspace = XapiHost.Ps.GetParameterValue("GOOGLE_WORKSPACE_CONFIG");
            using var rsa = RSA.Create(2048);
            XapiHost.Ps.SetParameter("GOOGLE_SERVICEACCOUNT_KEY", JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["type"] = "service_account", ["project_id"] = "p62", ["private_key_id"] = "k62", ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
                ["client_email"] = "sync@p62.example", ["client_id"] = "62", ["token_uri"] = XapiHost.Erp.BaseUrl.TrimEnd('/') + "/token",
            }));
            XapiHost.Ps.SetParameter("GOOGLE_WORKSPACE_CONFIG", """{ "CustomerId": "C62" }""");
            try
            {
                users = await client.PostAsync("/xapi/v1/GoogleSettings/Pbx.GetGoogleUsers", Json(new { options = new { Count = 10 } }));
                var problem = await users.Content.ReadAsStringAsync();
                Assert.True(users.StatusCode == HttpStatusCode.InternalServerError, $"{(int)users.StatusCode} {problem}");
                Assert.False(string.IsNullOrEmpty(JsonDocument.Parse(problem).RootElement.GetProperty("detail").GetString()));
            }
            finally
            {
                XapiHost.Ps.SetParameter("GOOGLE_SERVICEACCOUNT_KEY", "");
                XapiHost.Ps.SetParameter("GOOGLE_WORKSPACE_CONFIG", workspace ?? "");
            }
        }
        finally
        {
            await NoContent(await client.PatchAsync("/xapi/v1/GoogleSettings", Json(new
            {
                ClientId = before.GetProperty("ClientId").GetString() ?? "",
                IsExtensionSignInEnabled = before.GetProperty("IsExtensionSignInEnabled").GetBoolean(),
                UserSync = new { IsEnabled = before.GetProperty("UserSync").GetProperty("IsEnabled").GetBoolean(), StartingExtensionNumber = start ?? "", SyncType = before.GetProperty("UserSync").GetProperty("SyncType").GetString() },
            })));
        }
    }

    [Fact]
    public async Task Crm_templates_and_teams_are_refused_without_their_licence()
    {
        using var client = XapiHost.Client();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync("/xapi/v1/CrmTemplates('any')")).StatusCode);
        var form = new MultipartFormDataContent { { new ByteArrayContent("<Crm/>"u8.ToArray()), "file", "crm.xml" } };
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/xapi/v1/CrmTemplate/UploadTemplate", form)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/xapi/v1/Microsoft365TeamsIntegration")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/xapi/v1/Microsoft365TeamsIntegration/Pbx.GetDialPlanScript()")).StatusCode);
    }
}
