/*
 * Tells whether a phone-system record is of the kind an API model stands for, where one record
 * type holds several kinds: a route point is a service principal or a call flow app by its
 * CF_APP_TYPE. Every other pairing fits.
 */
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using ExtensionUtils;

namespace XAPI;

public static class XAPITypeChecker
{
    public static bool IsValid<TOMType, TXAPIType>(TOMType model)
    {
        if (model is RoutePoint routePoint)
        {
            var type = routePoint.GetProperty(RoutePointProperties.CF_APP_TYPE);
            if (typeof(TXAPIType) == typeof(XServicePrincipal))
                return type == XRoutePointType.ServicePrincipal;
            if (typeof(TXAPIType) == typeof(XCallFlowApp))
                return type == XRoutePointType.CallFlowApp;
        }
        return true;
    }
}
