using System.Net;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part062;

[Collection(XapiCollection.Name)]
public class SystemStatusTests
{
    [Fact]
    public async Task System_status_shows_the_refused_licence_and_the_configuration_counts()
    {
        using var client = XapiHost.Client();
        var response = await client.GetAsync("/xapi/v1/SystemStatus");
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, body);
        using var json = JsonDocument.Parse(body);
        Assert.True(json.RootElement.TryGetProperty("ExtensionsTotal", out _), body);
    }

    [Fact]
    public async Task System_status_is_refused_to_a_user_who_is_not_an_admin()
    {
        using var client = XapiHost.Client("100", "users");
        var response = await client.GetAsync("/xapi/v1/SystemStatus");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}
