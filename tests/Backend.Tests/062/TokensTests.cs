using System.Net;
using System.Reflection;
using System.Text.Json;
using _BRIVOLIA.UserData.TokenStorage;
using ManagementConsoleJS.MyPhone;
using Microsoft.Extensions.DependencyInjection;
using MyPhoneServer.Http;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

[Collection(Part067.ManagementConsoleCollection.Name)]
public class TokensTests
{
    [Fact]
    public async Task An_admin_lists_a_users_sign_in_and_revokes_it_after_which_its_token_is_refused()
    {
        var number = "6294" + Random.Shared.Next(0, 10);
        try
        {
            using var user = XapiHost.Client(number, "users");
            Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("/xapi/v1/MyTokens")).StatusCode);

            using var admin = XapiHost.Client();
            var listed = await admin.GetAsync($"/xapi/v1/SecurityTokens?$filter=Username eq '{number}'");
            var body = await listed.Content.ReadAsStringAsync();
            Assert.True(listed.StatusCode == HttpStatusCode.OK, body);
            var token = Assert.Single(JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray());
            var id = token.GetProperty("Id").GetInt32();
            // A MyPhone client that goes by this token, and one that goes by another.
            string refresh;
            using (var scope = XapiHost.Services.CreateScope())
                refresh = scope.ServiceProvider.GetRequiredService<IRefreshTokenService>().GetTokens(number).Single(t => t.Id == id).Token;
            var (byToken, other) = (Connect(refresh), Connect("other-" + refresh));

            var revoked = await admin.PostAsync($"/xapi/v1/SecurityTokens({id})/Pbx.RevokeToken", null);
            Assert.Equal(HttpStatusCode.NoContent, revoked.StatusCode);
            // Its clients are disconnected (their session closes, which takes them off the list), the other stays.
            for (var i = 0; i < 100 && HttpClientFactory.GetClient(byToken) != null; i++) await Task.Delay(50);
            Assert.Null(HttpClientFactory.GetClient(byToken));
            Assert.NotNull(HttpClientFactory.GetClient(other));
            HttpClientFactory.GetClient(other).Disconnect();
            // Revoked in the store: the access token made with it is no longer taken.
            Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/xapi/v1/MyTokens")).StatusCode);
            // A token already revoked is not found again.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/xapi/v1/SecurityTokens({id})/Pbx.RevokeToken", null)).StatusCode);
        }
        finally
        {
            await Cleanup(number);
        }
    }

    [Fact]
    public async Task A_user_sees_and_revokes_only_own_tokens()
    {
        var number = "6294" + Random.Shared.Next(0, 10);
        try
        {
            using var other = XapiHost.Client();
            using var user = XapiHost.Client(number, "users");
            var listed = await user.GetAsync("/xapi/v1/MyTokens");
            var body = await listed.Content.ReadAsStringAsync();
            Assert.True(listed.StatusCode == HttpStatusCode.OK, body);
            var own = JsonDocument.Parse(body).RootElement.GetProperty("value").EnumerateArray().ToList();
            Assert.NotEmpty(own);
            Assert.All(own, t => Assert.Equal(number, t.GetProperty("Username").GetString()));

            // The owner's token is not the user's to revoke; the list of all tokens is not the user's to see.
            using (var scope = XapiHost.Services.CreateScope())
            {
                var ownerToken = scope.ServiceProvider.GetRequiredService<IRefreshTokenService>().GetTokens(XapiHost.Owner).Where(t => t.Revoked == null).Select(t => t.Id).First();
                Assert.Equal(HttpStatusCode.NotFound, (await user.PostAsync($"/xapi/v1/MyTokens({ownerToken})/Pbx.RevokeToken", null)).StatusCode);
            }
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/xapi/v1/SecurityTokens")).StatusCode);

            var ownId = own[0].GetProperty("Id").GetInt32();
            Assert.Equal(HttpStatusCode.NoContent, (await user.PostAsync($"/xapi/v1/MyTokens({ownId})/Pbx.RevokeToken", null)).StatusCode);
            using var scope2 = XapiHost.Services.CreateScope();
            Assert.NotNull(scope2.ServiceProvider.GetRequiredService<IRefreshTokenService>().GetTokens(number).Single(t => t.Id == ownId).Revoked);
        }
        finally
        {
            await Cleanup(number);
        }
    }

    /// <summary>A MyPhone client with a session of 067's, listed under the user id <paramref name="userId"/> as a signed-in client is; its session id.</summary>
    static string Connect(string userId)
    {
        var session = new MyPhoneSession(XapiHost.Services.GetRequiredService<IMyPhoneSessionCache>(), "127.0.0.1", Guid.NewGuid().ToString("N"));
        var client = HttpClientFactory.CreateClient(session);
        client.UserID = userId;
        typeof(HttpClientFactory).Assembly.GetType("MyPhoneServer.Common.ClientManager")!
            .GetMethod("AddClient", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [client]);
        Assert.Same(client, HttpClientFactory.GetClient(session.SessionID));
        return session.SessionID;
    }

    static async Task Cleanup(string number)
    {
        using var scope = XapiHost.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IRefreshTokenService>().DeleteTokens(number);
        XapiHost.Ps.GetDNByNumber(number)?.Delete();
    }
}
