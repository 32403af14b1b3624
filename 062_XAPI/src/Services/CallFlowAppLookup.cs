/*
 * Builds a lookup over the phone system's route points that indexes call flow apps by their
 * number, keeping only route points whose CF_APP_TYPE is ServicePrincipal. The lookup is created
 * once in the constructor, serves every GetApp call and is released by Dispose.
 */
using System;
using System.Linq;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;

namespace XAPI.Services
{
    /// <summary>
    /// Utility to do lookups on entities relating to call flow apps. Instances of this class must be
    /// disposed.
    /// </summary>
    internal class CallFlowAppLookup : IDisposable, ICallFlowAppLookup
    {
        private readonly IOMLookup<string, RoutePoint> appsLookup;

        public CallFlowAppLookup(IPhoneSystem phoneSystem)
        {
            // Route points of any other type get a null key.
            appsLookup = phoneSystem.CreateLookup<string, RoutePoint>(
                phoneSystem.GetAll<RoutePoint>,
                routePoint => routePoint.GetProperty<XRoutePointType>(RoutePointProperties.CF_APP_TYPE) == XRoutePointType.ServicePrincipal
                    ? routePoint.Number
                    : null);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            appsLookup.Dispose();
        }

        /// <inheritdoc/>
        public RoutePoint GetApp(string appId)
        {
            // Returns null when appId has no entry; otherwise returns the Clone result of the
            // first match.
            return (RoutePoint)((IOMSnapshot)appsLookup.Lookup(appId)?.FirstOrDefault())?.Clone();
        }
    }
}
