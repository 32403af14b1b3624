/*
 * Lists the phone system's inbound rules of type FIC with their in-office and out-of-office
 * routing, either as an OData-queryable response or as a CSV download. Both actions rebuild the
 * list from the live configuration on each call through GetList, which maps each rule's
 * destinations with GetRouting. The download then turns the in-office destination into display
 * text with RoutingToString. All queries here run over objects in memory.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using _BRIVOLIA.Configuration.Services.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using XAPI.Wizards;
using Microsoft.Net.Http.Headers;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "InboundRulesReport")]
    public class ReportInboundRulesController : ODataController
    {
        SOLLAVEX.Configuration.IPhoneSystem _phoneSystem;

        public ReportInboundRulesController(SOLLAVEX.Configuration.IPhoneSystem _phoneSystem)
        {
            this._phoneSystem = _phoneSystem;
        }

        /// <summary>
        /// The Select is deferred, so the configuration is read only when the sequence is
        /// enumerated. Each rule's trunk name is read through its line's gateway.
        /// </summary>
        IEnumerable<XInboundRuleReport> GetList()
            => _phoneSystem.GetInboundRules()
                .Where(x => x.RuleType() == TypeOfInboundRule.FIC)
                .Select(x =>
                    new XInboundRuleReport()
                    {
                        Id = x.ID,
                        RuleName = x.RuleName,
                        Trunk = x.Line.Gateway.Name,
                        DID = x.Data,
                        InOfficeRouting = GetRouting(x.InOffice()),
                        OutOfficeRouting = GetRouting(x.OutOfOffice())
                    });

        [HttpGet]
        [Microsoft.AspNetCore.OData.Query.EnableQuery()]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        public IActionResult GetInboundRulesData()
        {
            // The EnableQuery attribute applies the request's query options to this sequence after
            // the action returns.
            return Ok(GetList());            
        }

        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))] 
        [Filters.AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadInboundRules(ODataQueryOptions<XInboundRuleReport> queryOptions, CancellationToken cancellationToken)
        {
            return new FileCallbackResult(async (outputStream, _) =>
            {
                await using var writer = new StreamWriter(outputStream, leaveOpen: true);
                await writer.WriteLineAsync("Id,Trunk,DID,Name,Destination");

                // The query options run over the in-memory list, and no row cap is applied, unlike
                // the extension statistics download.
                var list = 
                    queryOptions.ApplyTo(GetList().AsQueryable()) 
                    .OfType<XInboundRuleReport>();

                foreach (var item in list)
                {
                    // A missing Id is written as -1. Only the in-office routing reaches the
                    // Destination column, and the out-of-office routing is not written to the
                    // file.
                    var items = new[]
                    {
                        item.Id.GetValueOrDefault(-1).ToString(),
                        item.Trunk ?? "",
                        item.DID ?? "",
                        item.RuleName ?? String.Empty,
                        RoutingToString(item.InOfficeRouting)
                    };
                    var line = String.Join(",", items.Select(item => ExtensionUtils.CountryExitCodeConverter.EscapeForCSV(item)));

                    await writer.WriteLineAsync(line.AsMemory(), cancellationToken);
                }
            },
            MediaTypeHeaderValue.Parse("text/csv"),
            "inbound_rules.csv");
        }

        /// <summary>
        /// A null input gives a null destination, which RoutingToString renders as an empty string.
        /// </summary>
        private static XDestination GetRouting(DestinationStruct? info)
        {
            if (info is not DestinationStruct destination)
                return null;
            // An external target counts as external only when its number is non-empty; an empty
            // one falls through to the checks below.
            if (destination.To == DestinationType.External && !string.IsNullOrEmpty(destination.External))
            {
                return new XDestination()
                {
                    To = DestinationType.External,
                    External = destination.External
                };
            }
            // With no internal DN there is nothing to name, so the result is a plain None
            // destination, which is written later as End call.
            if (destination.To == DestinationType.None || destination.Internal is not DN dn)
                return new XDestination()
                {
                    To = DestinationType.None
                };
            // An internal target copies the DN's number, display name and peer type. It carries
            // the service principal tags only when the DN is a service principal, and an empty tag
            // array otherwise.
            return new XDestination()
            {
                To = destination.To,
                Name = dn.ToName(),
                Type = dn.TypeOfPeer(),
                Tags = dn.IsServicePrincipal() ? UserGroupReaderService.ServicePrincipalTags : new XUserTag[0],
                Number = dn.Number
            };
        }

        static string RoutingToString(XDestination destination)
        {
            if (destination == null)
                return string.Empty;

            // Number and name are joined with a space and trimmed, so number 100 with no name
            // gives 100, and a missing number with the name Sales gives Sales.
            string entityName = $"{destination.Number} {destination.Name}".Trim();

            // Arms are tried in order, so the guarded fax arm must come before the plain one. For
            // number 100 named Bob, a fax to an extension reads Send fax to (100 Bob), and any
            // other fax target reads Send fax via email (100 Bob).
            return destination.To switch
            {
                DestinationType.VoiceMail => $"Voicemail of {entityName}",

                DestinationType.Fax when destination.Type.GetValueOrDefault() == XPeerType.Extension => $"Send fax to ({entityName})",
                DestinationType.Fax => $"Send fax via email ({entityName})",

                DestinationType.External => destination.External,

                DestinationType.None => "End call",

                _ => entityName
            };
        }
    }
}
