using System.Net;
using System.Text;
using System.Text.Json;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area A jobs (system and operations) over /xapi/v1, signed in through the host's sign-in.</summary>
[Collection(XapiCollection.Name)]
public class SystemAreaATests
{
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
        var (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Parameters/Pbx.GetParameterByName(name='VERSION')");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.Equal(XapiHost.Ps.GetParameterValue("VERSION"), JsonDocument.Parse(body).RootElement.GetProperty("Value").GetString());
        // The extension number length is set but a hidden name: a signed-in admin does not get it.
        Assert.NotNull(XapiHost.Ps.GetParameterValue("ENL"));
        (status, body) = await Send(client, HttpMethod.Get, "/xapi/v1/Parameters/Pbx.GetParameterByName(name='ENL')");
        Assert.True(status == HttpStatusCode.NotFound, body);
    }
}
