/*
 * Writes an API outbound rule onto a phone system rule. The rule converter copies the plain fields
 * first; this class then handles emergency naming, groups, prefixes, number-length ranges,
 * extension ranges and route trunks itself. Each part is applied only when its API field is
 * non-null, so a partial update leaves the other parts as they were. Problems are recorded on the
 * ModelStack under the field's path instead of being thrown, and the remaining fields are still
 * processed. ToPhoneSystem always returns null, so there is no deferred action.
 */
using System;
using System.Data;
using System.IO.Pipes;
using System.Linq;
using System.Text.RegularExpressions;
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Wizards;

internal class OutboundRuleWriterService : IWriterService<OutboundRule,XOutboundRule>
{
    public OutboundRuleWriterService(
        IModelConverter<OutboundRule, XOutboundRule> conv,
        IModelConverter<OutboundRoute, XOutboundRoute> routeConv,
        ITenant tenant)
    {
        _conv = conv;
        _routeConv = routeConv;
        _tenant = tenant;
    }

    public Action? ToPhoneSystem(ModelStack stack, OutboundRule outboundRule, XOutboundRule xapiRule)
    {
        _conv.ToPhoneSystem(outboundRule, xapiRule);

        if (xapiRule is { EmergencyRule: true, Name: not null })
        {
            // Runs after the converter, so the stored emergency name carries the "EM_No_" prefix
            // that the reader strips again.
            outboundRule.Name = "EM_No_" + xapiRule.Name;
        }

        if (xapiRule.GroupIds is { } groupIds)
        {
            GroupsToPhoneSystem(stack.Next(nameof(XOutboundRule.GroupIds)), outboundRule, groupIds);
        }

        if (xapiRule.Prefix is { } prefix)
        {
            try
            {
                // The emergency check reads outboundRule after the converter and naming steps
                // above. An emergency rule stores the prefix text unconverted; other rules need it
                // turned into comma-separated form.
                if (!outboundRule.IsEmergencyRule())
                {
                    var rangeToConvert = string.Empty;
                    if (prefix.RangeToComaSeparated(ref rangeToConvert))
                    {
                        outboundRule.Prefix = rangeToConvert;
                    }
                    else
                    {
                        // When conversion fails or throws, the stored prefix keeps its old value
                        // and only an error is recorded.
                        stack.AddModelError(nameof(XOutboundRule.Prefix), "WARNINGS.XAPI.INVALID");
                    }
                }
                else
                {
                    outboundRule.Prefix = prefix;
                }
            }
            catch (Exception)
            {
                stack.AddModelError(nameof(XOutboundRule.Prefix), "WARNINGS.XAPI.INVALID");
            }
        }

        if (xapiRule.NumberLengthRanges is { } numberLengthRanges)
        {
            try
            {
                var rangeToConvert = string.Empty;
                if (numberLengthRanges.RangeToComaSeparated(ref rangeToConvert, false))
                {
                    outboundRule.NumberLengthRanges = rangeToConvert;
                }
                else
                {
                    stack.AddModelError(nameof(XOutboundRule.NumberLengthRanges), "WARNINGS.XAPI.INVALID");
                }
            }
            catch (Exception)
            {
                stack.AddModelError(nameof(XOutboundRule.NumberLengthRanges), "WARNINGS.XAPI.INVALID");
            }
        }

        if (xapiRule.DNRanges is { } ranges)
        {
            RangesToPhoneSystem(stack.Next(nameof(XOutboundRule.DNRanges)), outboundRule, ranges);
        }

        if (xapiRule.Routes is { } routes)
        {
            RoutesToPhoneSystem(stack.Next(nameof(XOutboundRule.Routes)), outboundRule, routes);
        }

        return null;
    }

    /// <summary>
    /// Replaces the whole DNRanges list with one new range per input entry, so an empty array
    /// leaves none. A range whose To sorts before From in ordinal order, such as From "300" and To
    /// "299", gets an error on its To under its own index but is still stored.
    /// </summary>
    private static void RangesToPhoneSystem(ModelStack modelStack, OutboundRule outboundRule, XDNRange[] ranges)
    {
        outboundRule.DNRanges = ranges.Select((range, index) =>
        {
            var state = modelStack.Next(index);
            if (range.To is { } to && range.From is { } from && string.Compare(to, from, StringComparison.Ordinal) < 0)
            {
                state.Next(nameof(range.To)).AddModelError("WARNINGS.XAPI.INVALID");
            }

            var result = outboundRule.CreateDNRange();
            result.From = range.From;
            result.To = range.To;

            return result;
        }).ToArray();
    }

    /// <summary>
    /// Only the first Math.Min(NumberOfRoutes, routes.Length) routes are touched. With 3 routes on
    /// the rule and 5 given, the last 2 inputs are ignored; with 1 given, routes 1 and 2 stay
    /// unchanged.
    /// </summary>
    private void RoutesToPhoneSystem(ModelStack modelStack, OutboundRule outboundRule, XOutboundRoute[] routes)
    {
        for (var i = 0; i < Math.Min(outboundRule.NumberOfRoutes, routes.Length); i++)
        {
            var state = modelStack.Next(i);
            var route = routes[i];
            _routeConv.ToPhoneSystem(outboundRule[i], route);

            // A null TrunkId keeps the current gateway and -1 clears it. Any other ID must name an
            // external line, whose gateway is then used; an unknown ID records an error and leaves
            // the gateway as it was.
            if (route.TrunkId is { } trunkId)
            {
                switch (trunkId)
                {
                    case -1:
                        outboundRule[i].Gateway = null;
                        break;
                    default:
                        if (_tenant.GetByID<ExternalLine>(trunkId) is not {} externalLine)
                        {
                            state.Next(nameof(XOutboundRoute.TrunkId)).AddModelError("WARNINGS.XAPI.NOT_FOUND");
                            break;
                        }
                        outboundRule[i].Gateway = externalLine.Gateway;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// A tenant with a MyGroup always gets just that group, whatever IDs were sent. Otherwise each
    /// ID is looked up. An empty list is accepted only when CanCreateUngrouped is true. If any
    /// lookup came back null, the error goes on the first such index and DNGroups is left
    /// unchanged; for example, IDs [4, 99] with 99 unknown flag index 1.
    /// </summary>
    private void GroupsToPhoneSystem(ModelStack stack, OutboundRule outboundRule, int[] groupIds)
    {
        var groups = _tenant.MyGroup != null ? new[] { _tenant.MyGroup } : groupIds.Select(_tenant.GetByID<SOLLAVEX.Configuration.Group>).ToArray();
        if (groups.Length == 0)
        {
            if (_tenant.CanCreateUngrouped)
            {
                outboundRule.DNGroups = groups;
            }
            else
            {
                stack.AddModelError("WARNINGS.XAPI.REQUIRED");
            }
        }
        else
        {
            var index = Array.IndexOf(groups, null);
            if (index >= 0)
            {
                stack.Next(index).AddModelError("WARNINGS.XAPI.NOT_FOUND");
            }
            else
            {
                outboundRule.DNGroups = groups;    
            }   
        }
    }
    
    readonly IModelConverter<OutboundRule,XOutboundRule> _conv;
    readonly IModelConverter<OutboundRoute, XOutboundRoute> _routeConv;
    readonly ITenant _tenant;
}
