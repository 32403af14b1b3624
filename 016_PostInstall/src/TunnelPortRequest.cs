/*
 * Port request for the tunnel port. It stores the accepted port in NetworkSettings.TunnelPort and
 * treats the nginx HTTP and HTTPS ports, the SIP port and the port after it as already taken.
 */
using System.Linq;

using PostInstall.DataProviders;

namespace PostInstall;

internal sealed class TunnelPortRequest : PortRequest
{
    public TunnelPortRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config, PortHelper portHelper)
        : base(dataProviderFactory.CreateStringProvider(Strings.Get("TUNNELPORT_REQUEST"), Strings.Get("PORT_PROMPT")), "TunnelPort", config.TunnelPort, portHelper)
    {
    }

    protected override PortRange[] NotAllowedByConfigPorts { get; } = { };

    protected override void SetPort(SetupSettings settings, ushort port)
        => settings.NetworkSettings.TunnelPort = port;

    protected override bool IsPortAlreadyInConfig(SetupSettings settings, ushort port)
        => new[]
        {
            settings.NetworkSettings.NginxHttpsPort,
            settings.NetworkSettings.NginxHttpPort,
            settings.NetworkSettings.SipPort,
            (ushort)(settings.NetworkSettings.SipPort + 1)
        }.Contains(port);
}
