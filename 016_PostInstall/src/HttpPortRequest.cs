/*
 * Sets the external HTTP port of Nginx. Port 443 is refused outright, and so is any port already
 * chosen as the HTTPS port; the shared prompting and checks come from PortRequest.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting the external HTTP port of Nginx to use.
    /// </summary>
    internal sealed class HttpPortRequest : PortRequest
    {
        public HttpPortRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config, PortHelper portHelper)
            : base(dataProviderFactory.CreateStringProvider(Strings.Get("HTTPPORT_REQUEST"), Strings.Get("PORT_PROMPT")), "HttpPort", config.NginxHttpPort, portHelper)
        {
        }

        protected override PortRange[] NotAllowedByConfigPorts => new[] {new PortRange(443)};

        protected override void SetPort(SetupSettings settings, ushort port)
        {
            settings.NetworkSettings.NginxHttpPort = port;
        }

        /// <summary>
        /// For example, with the HTTPS port at 8443, entering 8443 here counts as already in the
        /// configuration.
        /// </summary>
        protected override bool IsPortAlreadyInConfig(SetupSettings settings, ushort port)
        {
            if (settings.NetworkSettings.NginxHttpsPort == port)
            {
                return true;
            }

            return false;
        }
    }
}
