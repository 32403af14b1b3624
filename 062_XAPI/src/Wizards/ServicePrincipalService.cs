/*
 * Maps service-principal route points in the tenant configuration to XServicePrincipal API models
 * and applies incoming models back onto them. Get selects route points whose app type marks them
 * as service principals, and converts each through ToXAPI. ToPhoneSystem stamps the fixed routing
 * type, app type and script on the route point, then copies only the fields the model actually
 * supplies, passing groups on to MembershipService. Peers are checked against the tenant and
 * stored as one comma-separated property, which ToXAPI splits and resolves back into sorted peer
 * objects.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Reflection;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Helpers;
using XAPI.Models;
using XAPI.Validators;
using XAPI.Services;

namespace XAPI.Wizards;

public class ServicePrincipalService : IReaderService<RoutePoint, XServicePrincipal>,
    IWriterService<RoutePoint, XServicePrincipal>
{
    /// <summary>
    /// Script body written to every service-principal route point on each save, so the route point
    /// always carries the same minimal script whatever the caller sends.
    /// </summary>
    public const string PrincipalCode = "using CallFlow;\r\nnamespace dummy{\r\n    public class externalapp:ScriptBase<externalapp>{\r\n        public override void Start(){\r\n        }\r\n    }\r\n}";
#pragma warning disable IDE0032

    /// <summary>
    /// A Tenant instance to work with the configuration. Usually provided via DI.
    /// </summary>
    private ITenant tenant;
    // tenant serves the DN configuration

    /// <summary>
    /// A PhoneSystem instance to access non-CF related configuration issues. Usually provided via DI.
    /// </summary>
    private IPhoneSystem ps;
    // ps serves non-DN stuff (query user, login, ...)
#pragma warning restore IDE0032

    private MembershipService membershipService;

    public ServicePrincipalService(ITenant tenant, IPhoneSystem ps, MembershipService membershipService)
    {
        this.tenant = tenant;
        this.ps = ps;
        this.membershipService = membershipService;
    }

    public IEnumerable<XServicePrincipal> Get(ODataQueryOptions<XServicePrincipal> queryOptions)
    {
        // The filter and Select are deferred, so ToXAPI runs per item only as the caller
        // enumerates the result, applying the same select/expand clause to every principal.
        var principals = tenant.GetAll<RoutePoint>().Where(val => val.GetProperty(RoutePointProperties.CF_APP_TYPE) == XRoutePointType.ServicePrincipal)
            .Select(val => ToXAPI(val, queryOptions.SelectExpand?.SelectExpandClause));
        return principals;
    }

    /// <summary>
    /// Null model fields leave the stored value unchanged, so a partial update touches only what
    /// was sent; the method always returns null, leaving no follow-up action.
    /// </summary>
    public Action? ToPhoneSystem(ModelStack principalStack, RoutePoint routePoint, XServicePrincipal principal)
    {
        routePoint.ResetUserLastUpdated();

        routePoint.SetProperty(RoutePointProperties.CF_APP_ROUTING_TYPE, CfaRoutingType.Forward); // variable is used as route, but we don't want to have a route, so we hardcode it to make it automatically invalid
        routePoint.SetProperty(RoutePointProperties.CF_APP_TYPE, XRoutePointType.ServicePrincipal);
        routePoint.ScriptCode = PrincipalCode;

        if (principal.Groups != null)
        {
            membershipService.ToPhoneSystem(principalStack.Next(nameof(XServicePrincipal.Groups)), routePoint,
                principal.Groups);
        }
        if (principal.CallControlEnabled is { } callControlEnabled)
        {
            routePoint.SetProperty(RoutePointProperties.CALL_CONTROL_ENABLED, callControlEnabled);
            // The phonebook entry follows the flag: enabling call control shows the principal,
            // disabling it hides it.
            routePoint.SetHideInPhonebook(!callControlEnabled);
        }
        if (principal.XAPIEnabled is { } xapiEnabled)
        {
            routePoint.SetProperty(RoutePointProperties.XAPI_ENABLED, xapiEnabled);
        }
        // Each peer's position i keys its model error, so errors line up with the caller's list;
        // only numbers that are non-empty, found and not yet seen reach the set. For example,
        // peers "100", "", "100", "999" with 999 unknown give REQUIRED at 1, DUPLICATE at 2,
        // NOT_FOUND at 3, and store "100".
        if (principal.Peers is { } peers)
        {
            var i = 0;
            var peersStack = principalStack.Next(nameof(XServicePrincipal.Peers));
            HashSet<string> peersHashSet = new();
            foreach (var peer in peers)
            {
                if (string.IsNullOrEmpty(peer.Number))
                {
                    peersStack.AddModelError(i, "WARNINGS.XAPI.REQUIRED");
                    i++;
                    continue;
                }

                // The looked-up DN is only needed to test that the number exists, and the using
                // declaration disposes it at the end of each loop pass.
                using var dn = tenant.GetPeerByNumber(peer.Number);
                if (dn is null)
                {
                    peersStack.AddModelError(i, "WARNINGS.XAPI.NOT_FOUND");
                }
                else
                {
                    if (!peersHashSet.Add(peer.Number))
                    {
                        peersStack.AddModelError(i, "WARNINGS.XAPI.DUPLICATE");
                    }
                }
                i++;
            }
            // Runs even when errors were added, and a supplied empty list stores an empty string,
            // clearing all peers.
            routePoint.SetProperty(RoutePointProperties.PEERS, string.Join(",", peersHashSet));
        }

        return null;
    }

    public XServicePrincipal ToXAPI(RoutePoint routePoint, SelectExpandClause? selectExpand = null)
    {
        var hideSystemExtensions = ps.GetHideSystemExtensions();
        var peersString = routePoint.GetProperty(RoutePointProperties.PEERS);
        // Trims entries and drops blanks, so " 100, ,200" resolves 100 and 200; numbers no longer
        // found are silently dropped, and a missing property leaves Peers null.
        var peers = peersString?.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(tenant.GetPeerByNumber).Where(dn => dn is not null)
            .Select(dn => { using (dn) { return dn!.DnToPeerFactory(ps, hideSystemExtensions); } })
            .Order(new PeerComparer())
            .ToArray();
        return new XServicePrincipal
        {
            Id = routePoint.ID,
            Number = routePoint.Number,
            Groups = membershipService.ToXAPI(routePoint),
            LastUsed = routePoint.GetProperty(RoutePointProperties.CF_LAST_USED),
            CallControlEnabled = routePoint.GetProperty(RoutePointProperties.CALL_CONTROL_ENABLED),
            XAPIEnabled = routePoint.GetProperty(RoutePointProperties.XAPI_ENABLED),
            Peers = peers
        };
    }
}
