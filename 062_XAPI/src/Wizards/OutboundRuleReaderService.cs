/*
 * Reads outbound call rules from the tenant and turns each into an API model with its prefixes,
 * number-length ranges, extension ranges, visible groups and per-route trunk data. Get maps every
 * rule through the public ToXAPI. That method fills the fields it computes itself and hands this
 * partial model, with the rule, to the rule converter. Each route of the rule goes through the
 * private overload and the route converter in the same way. Emergency rules lose the name prefix
 * that the writer adds.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Linq;
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.OData.UriParser;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Wizards;

internal class OutboundRuleReaderService : IReaderService<OutboundRule,XOutboundRule>
{
    private readonly ITenant _tenant;
    private readonly IPhoneSystem _phoneSystem;
    private readonly IModelConverter<OutboundRule, XOutboundRule> _conv;
    private readonly IModelConverter<OutboundRoute, XOutboundRoute> _routeConv;

    public OutboundRuleReaderService(
        ITenant tenant, 
        IModelConverter<OutboundRule, XOutboundRule> conv,
        IModelConverter<OutboundRoute, XOutboundRoute> routeConv, 
        IPhoneSystem phoneSystem)
    {
        _tenant = tenant;
        _phoneSystem = phoneSystem;
        _conv = conv;
        _routeConv = routeConv;
    }

    public IEnumerable<XOutboundRule> Get(ODataQueryOptions<XOutboundRule> queryOptions)
    {
        return _tenant.GetAll<OutboundRule>().Select(rule => ToXAPI(rule));
    }

    private XOutboundRoute ToXAPI(OutboundRoute rule)
    {
        // A route with no gateway gets -1, the value the writer reads as "clear the trunk".
        // Otherwise it gets the ID of the first external line using that gateway, or null when
        // none does.
        var trunkId = rule.Gateway != null ? _tenant.GetExternalLines().FirstOrDefault(item =>item.Gateway.ID == rule.Gateway.ID)?.ID : -1;
        
        return _routeConv.ToXAPI(new XOutboundRoute
        {
            TrunkId = trunkId,
            TrunkName = rule.Gateway?.Name,
        }, rule);
    }

    public XOutboundRule ToXAPI(OutboundRule rule, SelectExpandClause? selectExpand = null)
    {
        // The name change below is made on the object returned by Clone, which is disposed when
        // the method returns.
        using var backedRule = (OutboundRule)rule.Clone();
        
        if (backedRule.IsEmergencyRule())
        {
            // Strips the leading "EM_No_" that the writer prepends, so a stored "EM_No_Main" is
            // shown as "Main".
            backedRule.Name = backedRule.Name["EM_No_".Length..];
        }
        
        // A global tenant sees every group. Any other tenant sees only the group whose ID matches
        // MyGroup, and none when MyGroup is null.
        var groups = backedRule.DNGroups.Where(group => _tenant.IsGlobal() || _tenant.MyGroup?.ID == group.ID).ToArray();
        
        return _conv.ToXAPI(new XOutboundRule
        {
            Prefix = backedRule.Prefix.ConvertToRanges(),
            NumberLengthRanges = backedRule.NumberLengthRanges.ConvertToRanges(),
            DNRanges = backedRule.DNRanges.Select(range => new XDNRange
            {
                From = range.From,
                To = range.To
            }).ToArray(),
            GroupIds = groups.Select(group => group.ID).ToArray(),
            GroupNames = groups.Select(group => group.GetDisplayName(_phoneSystem)).ToArray(),
            Routes = backedRule.Select(ToXAPI).ToArray()
        }, backedRule);
    }
}
