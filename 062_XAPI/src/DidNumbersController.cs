/*
 * Lists every DID number on every trunk as an XDidNumber carrying the trunk ID and the gateway
 * template file name. The inbound routing rule is filled in only when the OData query expands
 * RoutingRule. Get passes the parsed select/expand clause to ToXAPI, which walks all trunks from
 * tenant and converts matching rules through ruleReader. EnableQuery then applies the remaining query
 * options to the returned array.
 */
using ConfigurationManagementModel;

using ExtensionUtils.Tenants;

using GenericUtilsNet;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.OData.UriParser;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Mime;

using SOLLAVEX.Configuration;

using XAPI.Extensions;
using XAPI.Models;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI;

/// <summary>
/// Provides operations for managing external lines DID numbers
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Trunks")]
public class DidNumbersController : ODataController
{
    /// <summary>
    /// Source of the trunks read by ToXAPI on every call.
    /// </summary>
    readonly ITenant          tenant;
    /// <summary>
    /// Converts a matched ExternalLineRule into the XInboundRule placed in RoutingRule.
    /// </summary>
    private readonly IReaderService<ExternalLineRule, XInboundRule> ruleReader;
    /// <summary>
    /// Initializes a new instance of the <see cref="DidNumbersController"/> class.
    /// </summary>
    /// <param name="tenant">The <see cref="ITenant"/></param>
    /// <param name="ruleReader">The <see cref="IReaderService{TEntity, TModel}"/></param>
    public DidNumbersController(ITenant tenant, IReaderService<ExternalLineRule, XInboundRule> ruleReader)
    {
        this.tenant = tenant;
        this.ruleReader = ruleReader;
    }

    /// <summary>
    /// Gets the DID number, trunk and routing
    /// </summary>
    /// <returns>The <see cref="XDidNumber"/> array</returns>
    [EnableQuery]
    public IActionResult Get(ODataQueryOptions<XDidNumber> queryOptions)
        => Ok(ToXAPI(queryOptions.SelectExpand?.SelectExpandClause));

    private XDidNumber[] ToXAPI(SelectExpandClause? selectExpand = null)
    {
        // Decided once per request, so no rule map is built when the client did not ask for
        // RoutingRule.
        bool routingRuleExpanded = selectExpand.IsNavigationPropExpanded(nameof(XDidNumber.RoutingRule));
        using IArrayDisposer<ExternalLine> trunks = tenant.GetAll<ExternalLine>().GetDisposer();
        // SelectMany is lazy, so the final ToArray makes it run while trunks is still in scope.
        // Returning the enumerable alone would enumerate the trunks after the using block has
        // disposed them.
        return trunks.SelectMany(trunk =>
        {
            // Only rules whose condition type is AsIs are kept, keyed by their Data, and each DID
            // string is looked up by exact key. For example, DID "1000" picks the AsIs rule whose
            // Data is "1000".
            var rules = routingRuleExpanded
                        ? trunk.RoutingRules.Where(rule => rule.Conditions.Condition.Type == RuleConditionType.AsIs).ToIgnoreNonUniqueDictionary(rule => rule.Data)
                        : new Dictionary<string, ExternalLineRule>();
            // A trunk with DIDs but no matching rule still yields one entry per DID, with
            // RoutingRule left null.
            return trunk.GetDIDNumbers().Select(did =>
                new XDidNumber
                {
                    Number = did,
                    TrunkId = trunk.ID,
                    TemplateFileName = trunk.Gateway.TemplateFilename,
                    RoutingRule = routingRuleExpanded && rules.TryGetValue(did, out ExternalLineRule? rule) ? ruleReader.ToXAPI(rule) : null
                });
        }).ToArray();
    }
}
