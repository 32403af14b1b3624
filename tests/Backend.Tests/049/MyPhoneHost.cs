using Backend.Tests.Part067;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Backend.Tests.Part049;

/// <summary>
/// 049 as the phone system runs it: inside 067's web host (Program.CreateHostBuilder, see
/// Part067.ManagementConsoleHost), whose MyPhone endpoints the client library is given. 049's
/// ClientManager is static: one host a run, so 049's tests share 067's collection.
/// </summary>
internal static class MyPhoneHost
{
    public static IHost Host => ManagementConsoleHost.Host;

    public static T Get<T>() => Host.Services.GetRequiredService<T>();

    /// <summary>The address of the request endpoint, as a client library is given it.</summary>
    public static Uri Url => new(ManagementConsoleHost.BaseAddress, "MyPhone/MPWebService.asmx");
}
