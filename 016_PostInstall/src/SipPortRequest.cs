/*
 * Handles the SIP port question. It refuses one fixed range, which starts at 5001 with length 19,
 * and any port equal to the configured nginx HTTP or HTTPS port or one below either. The accepted
 * port is stored as SipPort.
 */
using PostInstall.DataProviders;

namespace PostInstall;

internal sealed class SipPortRequest : PortRequest
{
    public SipPortRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config, PortHelper portHelper)
        : base(dataProviderFactory.CreateStringProvider(Strings.Get("SIPPORT_REQUEST"), Strings.Get("PORT_PROMPT")), "SipPort", config.SipPort, portHelper)
    {
    }

    protected override PortRange[] NotAllowedByConfigPorts { get; } =
    {
        PortRange.CreateFromLenght(5001, 19)
    };

    protected override void SetPort(SetupSettings settings, ushort port) => settings.NetworkSettings.SipPort = port;

    /// <summary>
    /// With HTTPS 443 and HTTP 80, ports 443, 442, 80 and 79 are refused. A configured port of 0
    /// makes its neighbour wrap to 65535.
    /// </summary>
    protected override bool IsPortAlreadyInConfig(SetupSettings settings, ushort port) => new[]
    {
        settings.NetworkSettings.NginxHttpsPort,
        settings.NetworkSettings.NginxHttpPort,
        (ushort)(settings.NetworkSettings.NginxHttpsPort - 1),
        (ushort)(settings.NetworkSettings.NginxHttpPort - 1),
    }.Contains(port);

}
