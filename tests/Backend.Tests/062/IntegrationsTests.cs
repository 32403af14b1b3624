using System.Net;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area F: the CRM integration asks for a paid licence, which the test sign-in never has.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class IntegrationsTests
{
    [Fact]
    public async Task The_crm_integration_is_refused_without_a_paid_licence()
    {
        using var client = XapiHost.Client();
        var response = await client.PatchAsync("/xapi/v1/CrmIntegration", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}
