/*
 * Lists a tenant's call-flow apps by converting route points of CallFlowApp type into
 * XCallFlowApp, with their compilation state, optional script text and group memberships. For
 * trunk-routed apps it finds the trunk that feeds the app. It first tries the trunk DN stored on
 * the app, and failing that any trunk whose RUNSCRIPT property holds the route point number. Only
 * the first match is reported. MembershipService supplies the groups for both the app and that
 * trunk.
 */
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Services;

namespace XAPI.Wizards;

public class CallFlowAppsService : IReaderService<RoutePoint, XCallFlowApp>
{
    private ITenant _tenant;
    /// <summary>
    /// Trunk property holding the number of the route point whose script handles the trunk's calls;
    /// it defaults to an empty string.
    /// </summary>
    public static readonly StringParameterObj TrunkRunScriptProperty =
        new StringParameterObj("RUNSCRIPT",
            "Number of route point, containing CFA script to process the call", string.Empty);

    private MembershipService _membershipService;

    public CallFlowAppsService(ITenant tenant, MembershipService membershipService)
    {
        _tenant = tenant;
        _membershipService = membershipService;
    }

    /// <summary>
    /// The tenant's route points are filtered and converted eagerly, then disposed; only the select/expand
    /// clause of the query options is passed on.
    /// </summary>
    public IEnumerable<XCallFlowApp> Get(ODataQueryOptions<XCallFlowApp> queryOptions)
    {
        using var routePoints = _tenant.GetAll<RoutePoint>().GetDisposer(val =>
            val.GetProperty(RoutePointProperties.CF_APP_TYPE) == XRoutePointType.CallFlowApp);
        return routePoints.Select(val =>
            ToXAPI(val, queryOptions.SelectExpand?.SelectExpandClause)).ToArray();
    }

    public XCallFlowApp ToXAPI(RoutePoint routePoint, SelectExpandClause selectExpand = null)
    {
        // Script bodies are filled only when the client explicitly selects them; with no select
        // clause both come back null.
        var includeCode = selectExpand?.IsPropSelected(nameof(XCallFlowApp.ScriptCode)) == true;
        var includeRejectedCode = selectExpand?.IsPropSelected(nameof(XCallFlowApp.RejectedCode)) == true;
        var routingType = routePoint.GetProperty(RoutePointProperties.CF_APP_ROUTING_TYPE);
        // The trunk lookup runs only for trunk-routed apps; the disposer is released when this
        // method returns, after the first line has been read.
        using var externalLines = 
            routingType == CfaRoutingType.Trunk ? FindAssignedTrunks(routePoint, _tenant) : null;
        // Only the first matching trunk is reported, even if several trunks point at this app.
        var externalLine = externalLines?.FirstOrDefault();
            
        return new XCallFlowApp
        {
            Id = routePoint.ID,
            IsRegistered = routePoint.IsRegistered,
            CompilationSucceeded = routePoint.GetProperty(RoutePointProperties.COMPILATION_SUCCEEDED),
            CompilationResult = routePoint.GetProperty(RoutePointProperties.COMPILATION_RESULT),
            InvalidScript = routePoint.GetProperty(RoutePointProperties.INVALID_SCRIPT),
            CompilationLastSuccess = routePoint.GetProperty(RoutePointProperties.COMPILATION_LAST_SUCCESS),
            Name = routePoint.GetProperty(RoutePointProperties.CF_APP_NAME),
            Number = routePoint.Number,
            ScriptCode = includeCode ? routePoint.ScriptCode : null,
            RejectedCode = includeRejectedCode ? routePoint.GetProperty(RoutePointProperties.REJECTED_CODE) : null,
            RoutingType = routingType,
            Trunk = externalLine is null ?
                null :
                new XTrunk
                {
                    Id = externalLine.ID,
                    Gateway = new XGateway
                    {
                        Name = externalLine.Gateway.Name,
                        Type = externalLine.Gateway.Type
                    },
                    Groups = _membershipService.ToXAPI(externalLine)
                },
            Groups = _membershipService.ToXAPI(routePoint)
        };
    }

    /// <summary>
    /// Returns a disposer the caller must dispose. The DN stored on the app is used only if the
    /// tenant resolves its ID as an ExternalLine; otherwise all trunks are scanned for a RUNSCRIPT
    /// equal to the app's number, which can yield zero, one or many.
    /// </summary>
    internal static IArrayDisposer<ExternalLine> FindAssignedTrunks(RoutePoint routePoint, ITenant tenant)
    {
        var trunkDnNumber = routePoint.GetProperty(RoutePointProperties.CF_APP_TRUNK_DN);
        // The DN object is disposed on return; only the ExternalLine fetched separately by ID is
        // passed out.
        using var trunkDn =
            string.IsNullOrEmpty(trunkDnNumber) ? null : tenant.GetDNByNumber(trunkDnNumber);
        if (trunkDn is not null && tenant.GetByID<ExternalLine>(trunkDn.ID) is {} securedExternalLine)
            return new [] { securedExternalLine }.GetDisposer();

        return tenant.GetAll<ExternalLine>()
            .GetDisposer(t => t.GetProperty(TrunkRunScriptProperty) == routePoint.Number);
    }
}
