using System.Net;
using System.Text;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Multi-company mode for one test, switched on as an administrator does (SystemStatus'
/// SetMultiCompanyMode), where the reports and exports ask no paid licence; the mode the test found
/// is put back when it is disposed.
/// </summary>
internal sealed class MultiCompanyMode : IDisposable
{
    readonly string before = XapiHost.Ps.GetParameterValue("MULTICOMPANYMODE");

    public MultiCompanyMode()
    {
        using var client = XapiHost.Client();
        var response = client.PostAsync("/xapi/v1/SystemStatus/Pbx.SetMultiCompanyMode",
            new StringContent("{\"enable\":true}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.Content.ReadAsStringAsync().GetAwaiter().GetResult()}");
    }

    public void Dispose() => XapiHost.Ps.SetParameter("MULTICOMPANYMODE", before ?? "0");
}
