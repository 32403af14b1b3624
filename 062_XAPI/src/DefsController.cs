/*
 * Serves read-only system data to the admin client. It exposes the injected definitions object and
 * its lists with OData query support, and builds a snapshot of system parameters from several
 * injected services on every call. It also reports whether a system owner exists and gathers, for
 * a batch of numbers, the trunk inbound rules routed to each one. Nothing is cached between
 * requests: every value is read from the phone system when it is asked for. Disposable
 * configuration objects are always disposed before the response is returned.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Services;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using _BRIVOLIA.Filesystem;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using XAPI.Extensions;
using Microsoft.AspNetCore.OData.Formatter;

namespace XAPI
{
    /// <summary>
    /// Any authenticated caller is allowed here; unlike the other admin controllers, no named
    /// policy is required.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true), ElectronCorsPolicy, Authorize]
    public class DefsController : ODataController
    {
        #region Fields

        /// <summary>
        /// Injected once per controller and returned as is; the Get actions below only hand out
        /// this object or its collections.
        /// </summary>
        readonly XDefs _definitions;
        #endregion

        public DefsController(XDefs _definitions) => this._definitions = _definitions;

        /// <summary>
        /// EnableQuery lets the client apply OData options such as $select or $filter to the
        /// returned object on the server.
        /// </summary>
        [EnableQuery]
        public IActionResult Get() => Ok(_definitions);

        [EnableQuery]
        public IActionResult GetCodecs() => Ok(_definitions.Codecs);

        [EnableQuery]
        public IActionResult GetGatewayParameters() => Ok(_definitions.GatewayParameters);

        [EnableQuery]
        public IActionResult GetGatewayParameterValues() => Ok(_definitions.GatewayParameterValues);

        [EnableQuery]
        public IActionResult GetTimeZones() => Ok(_definitions.TimeZones);

        [HttpGet]
        public IActionResult GetSystemParameters(
            [FromServices]IPhoneSystem phoneSystem,
            [FromServices]ILicenseServiceEx license,
            [FromServices]IVersionService versionService,
            [FromServices] IInterfaceList interfaceList,
            [FromServices] Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory)
        {
            // Out targets for the TryParse calls below; a missing or non-numeric parameter leaves
            // the port at 0.
            int firstExternalPort;
            int webrtc_wrtc_last_port;
            bool emRuleCreationAllowed;
            using (var routableLines = phoneSystem.GetRoutableExternalLines().GetDisposer())
                emRuleCreationAllowed = routableLines.Any();

            // Every field is read live on each request. SipsPort is always the SIP port plus one,
            // so 5060 gives 5061. The HTTP and HTTPS ports are taken from the port of the external
            // management links and cast to ushort. EmRuleCreationAllowed is true only if at least
            // one routable external line exists.
            return Ok(
                new XSystemParameters
                {
                    IsStaticIp = phoneSystem.IsStaticIP(),
                    StaticIp = phoneSystem.GetParameter(ParameterDefinitions.DefaultConfiguredPublicIP),
                    StunIp = phoneSystem.GetParameter(ParameterDefinitions.StunResolvedPublicIP),
                    IpV6 = interfaceList.GetFirstIpV6Address(),
                    Custom1Name = phoneSystem.GetParameter(ParameterDefinitions.Custom1Name),
                    Custom2Name = phoneSystem.GetParameter(ParameterDefinitions.Custom2Name),
                    IsChatLogEnabled = phoneSystem.GetProperty(ParameterDefinitions.EnableChatLogs),
                    ENL = phoneSystem.GetENL(),
                    SipPort = phoneSystem.GetSIPPort(),
                    SipsPort = phoneSystem.GetSIPPort() + 1,
                    TunnnelPort = phoneSystem.GetTunnelPort(),
                    HttpPort = (ushort)new UriBuilder(phoneSystem.GetRequiredParameterValue("MANAGEMENT_LINK_EXT")).Port,
                    HttpsPort = (ushort)new UriBuilder(phoneSystem.GetRequiredParameterValue("MANAGEMENT_LINK_EXT_SEC")).Port,
                    FirstExternalPort = Int32.TryParse(phoneSystem.GetParameterValue("FIRSTEXTPORT"), out firstExternalPort) ? firstExternalPort : 0,
                    WebrtcLastPort = Int32.TryParse(phoneSystem.GetParameterValue("WEBRTC_WRTC_LAST_PORT"), out webrtc_wrtc_last_port) ? webrtc_wrtc_last_port : 0,
                    PbxExternalHost = phoneSystem.GetPbxExternalHost(),
                    FQDN = phoneSystem.GetProperty(ParameterDefinitions.PbxPublicIp),
                    IsMulticompanyMode = phoneSystem.IsMultiCompanyMode(),
                    IsHosted3CX = phoneSystem.IsHosted3CX(),
                    IsHosted = phoneSystem.IsHosted(),
                    RpsEnabled = phoneSystem.UseRpsForLocalPhones(),
                    Version = versionService.Version.ToString(),
                    EmRuleCreationAllowed = emRuleCreationAllowed,

                    License = new XLicense
                    {
                        ProductCode = license.ProductCode,
                        CountryCode = license.CountryCode,
                        IsMaintainceExpired = !license.IsUpdatesAllowed()
                    },

                    GlobalLanguage = phoneSystem.GetParameterValue("SYSTEM_LANGUAGE_OVERRIDE"),
                    GlobalACPRMSET = phoneSystem.GetParameterValue("ACPRMSET"),
                    Is3CXFQDN = phoneSystem.Is3CXFQDN(),
                    IsTranscriptionEnabled = phoneSystem.IsTranscriptionEnabled(),
                    IsRemoteBackup = remoteStorageServiceFactory.Invoke(RemoteStorageSubsystem.BACKUP).IsConfigured()
                });
        }

        /// <summary>
        /// Returns only the current flag held by the watcher service; it does not query the owner
        /// itself.
        /// </summary>
        [HttpGet]
        public IActionResult HasSystemOwner([FromServices]ISystemOwnerWatcherService systemOwnerWatcherService) =>
            Ok(systemOwnerWatcherService.HasSystemOwner);

        /// <summary>
        /// POST carries the list of numeric ids in the body. The result has one entry per id that
        /// resolves to a DN, so a duplicate id appears twice and an unknown id is skipped.
        /// </summary>
        [HttpPost]
        public IActionResult GetRoutes([FromODataBody]IEnumerable<int> ids, [FromServices]ITenant tenant)
        {
            // Loads all external lines once and shares them across every id. The ToArray at the
            // end forces the lazy Select to run inside this using block; without it the trunks
            // would be disposed before the response was enumerated.
            using (IArrayDisposer<ExternalLine> trunks = tenant.GetExternalLines().GetDisposer())
                return Ok(ids.Select(id =>
                {
                    // Each DN is disposed as soon as its routes are copied into plain SetRoute
                    // objects, so nothing disposable escapes into the response.
                    using (DN dn = tenant.GetByID<DN>(id))
                    {
                        // A null result here is later removed by OfType<SetRouteRequest>, which
                        // drops nulls.
                        if (dn is null)
                            return null;

                        // Flattens across all trunks: for example, two trunks with one matching
                        // rule each give two routes, each carrying that rule's data as the DID and
                        // the owning trunk's id.
                        return new SetRouteRequest
                        {
                            Id = id,
                            Routes = trunks.SelectMany(trunk => trunk.RoutingRules.GetRuleRoutedToDN(dn).Select(rule => new SetRoute
                            {
                                DID = rule.Data,
                                TrunkId = trunk.ID,
                                DisplayName = rule.RuleName
                            })).ToArray()
                        };
                    }
                }).OfType<SetRouteRequest>().ToArray());
        }
    }
}
