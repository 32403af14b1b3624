/*
 * Checks that the bridge started by McuRouterRun stops routing guests once its line's password no
 * longer matches the one written in its gateway config file. It then checks that the bridge routes
 * again after the password is put back. The connector's Ready flag is polled between the two
 * states, because the bridge drops and rejoins asynchronously.
 */
using Backend.Tests.Part067;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part008;

[Collection(ManagementConsoleCollection.Name)]
public class McuRouterConnectionTests
{
    [Fact]
    public async Task Router_RefusesAJoinWhileThePhoneSystemIsUnreachable_AndServesAgainOnceReconnected()
    {
        await McuRouterRun.App;
        using var client = await McuRouterRun.Client(withKey: false);
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
        var line = (ExternalLine)PhoneSystem.Root.GetDNByNumber(McuRouterRun.Line.Number);
        // Kept so the finally block can restore the exact password the bridge's config file was
        // written with.
        var password = line.AuthPassword;
        try
        {
            // new credentials on the line: 049 drops the bridge, whose file still names the old ones
            line.AuthPassword = password + "x";
            line.Save();
            // Until polls every 100 ms for up to 30 seconds and then asserts, so the test fails
            // instead of hanging if the connector never drops.
            await McuRouterRun.Until(() => !McuRouter.Config.MyPhoneConnector.Ready);
            var refused = await client.GetStringAsync("router?reference=somekey");
            Assert.Contains("0x0012", refused);
        }
        finally
        {
            line = (ExternalLine)PhoneSystem.Root.GetDNByNumber(McuRouterRun.Line.Number);
            line.AuthPassword = password;
            line.Save();
            // Waits up to 60 seconds, because the bridge is static and shared by every test of the
            // collection, which all need it ready again.
            await McuRouterRun.Until(() => McuRouter.Config.MyPhoneConnector.Ready, 60);
        }
        Assert.DoesNotContain("0x0012", await client.GetStringAsync("router?reference=somekey"));
    }
}
