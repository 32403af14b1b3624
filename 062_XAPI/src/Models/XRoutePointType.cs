/*
 * Serializes the two kinds of route point, a call flow app or a service principal, under the
 * contract name RoutePointType.
 */
using System.Runtime.Serialization;
using SOLLAVEX.Configuration;
using XAPI.Models.Reports;
using XAPI.Serialization;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI.Models
{
    [DataContract(Name = "RoutePointType")]
    public enum XRoutePointType
    {
        [EnumMember] CallFlowApp,
        [EnumMember] ServicePrincipal
    }
}
