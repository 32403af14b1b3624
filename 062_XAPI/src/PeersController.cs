/*
 * Serves peers to the admin console in four ways: all peers, one peer by number, the peers used
 * for reports, and the peers matching a posted list of numbers. Every action reads two
 * phone-system settings, whether system extensions are hidden and the fax-over-email gateway
 * number, and passes them to DnToPeerFactory to turn each DN into an XPeer. The list actions read
 * these settings once and reuse them for every DN rather than once per item. When the client sends
 * no $orderby, the two queryable lists fall back to PeerComparer ordering.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Helpers;
using XAPI.Models;
using static ConfigurationManagementModel.CustomProperties;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Peers")]
    public class PeersController : ODataController
    {
        /// <summary>
        /// EnsureStableOrdering is off, so OData adds no key sort of its own and the order chosen
        /// below, or by the client's $orderby, is the order returned.
        /// </summary>
        [EnableQuery(EnsureStableOrdering = false)]
        public IActionResult Get([FromServices] ITenant tenant, [FromServices] IPhoneSystem phoneSystem, ODataQueryOptions<XPeer> queryOptions)
        {
            bool sysExtHidden = phoneSystem.GetHideSystemExtensions();
            string faxServerNumber = phoneSystem.GetFaxOverEmailGateway();
            IEnumerable<XPeer> peers = tenant.GetPeers().Select(dn => dn.DnToPeerFactory(phoneSystem, sysExtHidden, faxServerNumber));
            // The default comparer is applied only when no $orderby was sent; otherwise the query
            // layer sorts the sequence and a comparer sort here would just be replaced.
            if (queryOptions.OrderBy == null)
            {
                peers = peers.Order(new PeerComparer());
            }
            return Ok(peers);
        }

        /// <summary>
        /// Returns a single peer
        /// </summary>
        /// <param name="number">Number of a peer to retrieve</param>
        /// <returns>Returns the requested peer</returns>
        [HttpGet]
        [EnableQuery]
        public IActionResult GetPeerByNumber([Required] string number, [FromServices] IPhoneSystem phoneSystem, [FromServices] ITenant tenant)
        {
            // The DN is disposed when the method returns, which is after it has been converted
            // into the XPeer handed to Ok.
            using var dn = tenant.GetPeerByNumber(number);
            if (dn == null)
            {
                return NotFound();
            }
            // Only one peer is converted here, so the two settings are read inline rather than
            // held in locals.
            return Ok(dn.DnToPeerFactory(phoneSystem,
                                phoneSystem.GetHideSystemExtensions(),
                                phoneSystem.GetFaxOverEmailGateway()));
        }

        /// <summary>
        /// Returns the list of peers used for reports.
        /// </summary>
        [HttpGet]
        [EnableQuery(EnsureStableOrdering = false)]
        public IActionResult GetReportPeers([FromServices] ITenant tenant, [FromServices] IPhoneSystem phoneSystem, ODataQueryOptions<XPeer> queryOptions)
        {
            // Same pipeline as Get, but the source is the tenant's report peer set instead of all
            // peers.
            bool sysExtHidden = phoneSystem.GetHideSystemExtensions();
            string faxServerNumber = phoneSystem.GetFaxOverEmailGateway();
            IEnumerable<XPeer> peers = tenant.GetReportPeers().Select(dn => dn.DnToPeerFactory(phoneSystem, sysExtHidden, faxServerNumber));
            if (queryOptions.OrderBy == null)
            {
                peers = peers.Order(new PeerComparer());
            }
            return Ok(peers);
        }

        [HttpPost]
        public IActionResult RetreivePeersByNumbers([Required][FromODataBody] RetreivePeersRequest peersRequest, [FromServices] ITenant tenant, [FromServices] IPhoneSystem phoneSystem)
        {
            // An empty list is answered with a validation error on DnNumbers instead of an empty
            // result.
            if (peersRequest.DnNumbers.Length == 0)
            {
                ModelState.AddModelError("DnNumbers", "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }
            // The set gives constant-time lookups; because the filter walks the tenant's peers,
            // each peer appears at most once even if its number is repeated in the request.
            HashSet<string> peersSet = new(peersRequest.DnNumbers);
            bool sysExtHidden = phoneSystem.GetHideSystemExtensions();
            string faxServerNumber = phoneSystem.GetFaxOverEmailGateway();
            // Matching uses the set's default ordinal string comparison, numbers with no peer are
            // silently left out, and the result keeps GetPeers order with no sorting.
            return Ok(tenant.GetPeers().Where(peer => peersSet.Contains(peer.Number))
                                   .Select(dn => dn.DnToPeerFactory(phoneSystem, sysExtHidden, faxServerNumber)));
        }
    }
}
