/*
 * Sets the external HTTPS port of Nginx through PortRequest, with no ports ruled out by
 * configuration and no clash check against other configured ports.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting the external HTTPS port of Nginx to use.
    /// </summary>
    internal sealed class HttpsPortRequest : PortRequest
    {
        public HttpsPortRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config, PortHelper portHelper)
            : base(dataProviderFactory.CreateStringProvider(Strings.Get("HTTPSPORT_REQUEST"), Strings.Get("PORT_PROMPT")), "HttpsPort", config.NginxHttpsPort, portHelper)
        {
        }

        protected override PortRange[] NotAllowedByConfigPorts => new PortRange[] { };

        protected override void SetPort(SetupSettings settings, ushort port)
        {
            settings.NetworkSettings.NginxHttpsPort = port;
        }

        protected override bool IsPortAlreadyInConfig(SetupSettings settings, ushort port)
        {
            return false;
        }
    }
}
