using System.Net;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area D: the settings singletons are refused to a user who is not an admin.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class SettingsAreaDTests
{
    [Fact]
    public async Task Settings_are_refused_to_a_user_who_is_not_an_admin()
    {
        using var client = XapiHost.Client("100", "users");
        var response = await client.GetAsync("/xapi/v1/CDRSettings");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}
