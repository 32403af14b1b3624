using Backend.Tests.Part067;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part008;

/// <summary>The bridge's jobs against its outside servers (stubs/WebMeetingCluster).</summary>
[Collection(ManagementConsoleCollection.Name)]
public class McuRouterClusterTests
{
    static WebMeetingCluster.Cluster Cluster => WebMeetingClusterRun.Cluster;

    [Fact]
    public async Task RouterChange_ResetsTheOldRouter_RetryingWhileItDoesNotAnswer_AndTakesNamesOfTheDomainOnly()
    {
        await McuRouterRun.App;
        var before = PhoneSystem.Root.GetParameterValue("WEBMEETING_ROUTER");
        try
        {
            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", "router.elsewhere.test");
            await McuRouterRun.Until(() => McuRouter.Config.ReadPbxConfig("WEBMEETING_ROUTER", "") == "router.elsewhere.test");
            Assert.Equal("wmr.vendor.example", McuRouter.Config.McuRouterFqdn);

            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", "wmr-a.vendor.example");
            await McuRouterRun.Until(() => McuRouter.Config.McuRouterFqdn == "wmr-a.vendor.example");
            // the old router does not answer the first reset: sent again after the command's delay (10 s × 1²)
            Cluster.Down("/manager/routerreset", 1);
            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", "wmr-b.vendor.example");
            await McuRouterRun.Until(() => Resets("wmr-a.vendor.example") == 2, 40);
            Assert.Equal("wmr-b.vendor.example", McuRouter.Config.McuRouterFqdn);
            await Task.Delay(1000);
            Assert.Equal(2, Resets("wmr-a.vendor.example"));
        }
        finally
        {
            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", before ?? "");
        }
    }

    static int Resets(string host) => Cluster.Requests.Count(r => r.Path == "/manager/routerreset" && r.Host == host);
}
