/*
 * Tests of the web login and metrics endpoints of the console host that the whole collection
 * shares. Each test opens its own HttpClient at the address the host has bound. The login test
 * makes a user, checks that the right password returns tokens and a wrong one is refused, and
 * deletes the user in finally.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part067;

/// <summary>
/// Tests in one xUnit collection run one after another, and the collection's fixture stops the
/// shared host after the last of them.
/// </summary>
[Collection(ManagementConsoleCollection.Name)]
public class LoginTests
{
    [Fact]
    public async Task Web_login_gives_access_and_refresh_tokens_and_a_wrong_password_is_refused()
    {
        // MakeUser starts the host if it has not started yet and saves the extension with this
        // password, so the same string must be sent below.
        var ext = ManagementConsoleHost.MakeUser("Secret-pw67");
        try
        {
            using var client = ManagementConsoleHost.Client();
            var ok = await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password = "Secret-pw67" });
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            using var body = JsonDocument.Parse(await ok.Content.ReadAsStringAsync());
            // Prop ignores case, so this passes whether the JSON names are written "Status" or
            // "status".
            Assert.Equal("AuthSuccess", Prop(body.RootElement, "Status").GetString());
            var token = Prop(body.RootElement, "Token");
            Assert.False(string.IsNullOrEmpty(token.GetProperty("access_token").GetString()));
            Assert.False(string.IsNullOrEmpty(token.GetProperty("refresh_token").GetString()));

            // Same user with a different password: the refusal must come as a 401, not as a 200
            // with a failure status.
            var wrong = await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password = "wrong-pw" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }
        finally
        {
            // Runs even when an assertion fails, so the extension is never left saved.
            ext.Delete();
        }
    }

    [Fact]
    public async Task Metrics_answer()
    {
        using var client = ManagementConsoleHost.Client();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("metrics")).StatusCode);
    }

    /// <summary>
    /// Takes the first property whose name matches without regard to case; First throws when none
    /// matches, which fails the test.
    /// </summary>
    static JsonElement Prop(JsonElement e, string name) =>
        e.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
}
