using System.Net;
using System.Text.Json;
using Backend.Tests.Part028;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>The firewall check's SIP port test through STUN, answered by a binding server on 127.0.0.1, through the test host.</summary>
[Collection(XapiCollection.Name)]
public class FirewallStunTests
{
    [Fact]
    public async Task The_SIP_port_is_found_reachable_through_the_STUN_servers()
    {
        using var stun = new LoopbackStun("answer");
        var port = stun.EndPoint.Port.ToString();
        // A free port is used, so the SIP port the check tests is not held by anything else on the
        // machine.
        var sipPort = LoopbackStun.FreePort().ToString();
        var settings = new Dictionary<string, string>
        {
            ["STUNSRV"] = "127.0.0.1", ["STUNSRVPORT"] = port,
            ["STUNSRV2"] = "127.0.0.1", ["STUNSRV2PORT"] = port,
            ["STUNSRV3"] = "127.0.0.1", ["STUNSRV3PORT"] = port,
            ["SIPALG_DETECTOR_HOST"] = "127.0.0.1", ["SIPALG_DETECTOR_PORT"] = LoopbackStun.FreePort().ToString(),
            ["CMEXTERNALINTERFACE"] = "127.0.0.1", ["STUN_RESOLVED_PUBLIC_IP"] = "127.0.0.1",
            ["SIPPORT"] = sipPort, ["STUNDISABLED"] = null,
            // No media ranges: only the call manager's SIP port is tested.
            ["FIRSTEXTPORT"] = null, ["LASTEXTPORT"] = null, ["WEBRTC_WRTC_FIRST_PORT"] = null, ["WEBRTC_WRTC_LAST_PORT"] = null,
        };
        // The values are captured before any change, with null for a missing parameter, so finally
        // can delete those again instead of storing empty values.
        var before = settings.Keys.ToDictionary(n => n, n => XapiHost.Ps.GetParameterValue(n));
        foreach (var (name, value) in settings)
            if (value is null) XapiHost.Ps.DeleteParameter(name);
            else XapiHost.Ps.SetParameter(name, value);
        try
        {
            using var client = XapiHost.Client();
            var start = await client.PostAsync("/xapi/v1/Firewall/Pbx.StartCheck", null);
            Assert.True(start.StatusCode == HttpStatusCode.NoContent, await start.Content.ReadAsStringAsync());
            JsonElement state = default;
            // Up to 600 polls, 100 ms apart, allow about a minute. The Html is passed as the
            // assertion message, so a failure shows the check's report.
            for (var i = 0; i < 600; i++)
            {
                state = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/Firewall")).RootElement;
                if (!state.GetProperty("Running").GetBoolean()) break;
                await Task.Delay(100);
            }
            var html = state.GetProperty("Html").GetString();
            Assert.False(state.GetProperty("Running").GetBoolean(), html);
            // The SIP port was asked about at the STUN server, from the port itself.
            lock (stun.Requests) Assert.NotEmpty(stun.Requests);
            Assert.Contains(sipPort, html);
            Assert.DoesNotContain("no remote hosts resolved", html);
            Assert.DoesNotContain("is not defined", html);
        }
        finally
        {
            foreach (var (name, value) in before)
                if (value is null) XapiHost.Ps.DeleteParameter(name);
                else XapiHost.Ps.SetParameter(name, value);
        }
    }
}
