/*
 * Bundles the model converters used for trunks, gateways and gateway parameters, so they can be
 * handed around as one object.
 */
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;

namespace XAPI.Wizards;

/// <summary>
/// Every property is required, so an object initializer that leaves out any of the five converters
/// does not compile.
/// </summary>
public class TrunkConverters
{
    public required IModelConverter<ExternalLine, XTrunk> Trunk { get; set; }
    public required IModelConverter<Gateway, XGateway> Gateway { get; set; }
    public required IModelConverter<GatewayParameterValue, XGatewayParameterValue> GatewayParameterValue { get; set; }
    public required IModelConverter<GatewayParameter, XGatewayParameter> GatewayParameter { get; set; }
    public required IModelConverter<GatewayParameterBinding, XGatewayParameterBinding> GatewayParameterBinding { get; set; }
}
